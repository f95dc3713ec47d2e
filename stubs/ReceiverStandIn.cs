// Stand-in for a receiver device, which is not in this repository. It keeps to
// ../shared/wire-contract.md: the control API on its IP, port 8080; a real SRT listener
// (gst-launch-1.0 srtsrc) on port 5000 while a cast runs; a discovery datagram every second; and,
// with --setup, the setup portal that joins a Wi-Fi and registers with the portal.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using static Sender.Desktop.Stubs.RequestJson;
using Sender.Desktop;

namespace Sender.Desktop.Stubs;

/// <summary>
/// Counts the SRT stream bytes and then drops them: nothing is decoded or shown, whereas a receiver
/// displays the cast it is sent.
/// </summary>
public sealed class ReceiverStandIn : IAsyncDisposable
{
    public const int StreamPort = 5000;
    public const int ControlPort = 8080;

    /// <summary>Stream bytes that stop arriving for this long end the cast.</summary>
    private static readonly TimeSpan StreamIdleAfter = TimeSpan.FromSeconds(3);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    private readonly string _ip, _name, _deviceId, _resolution;
    private readonly string? _pin, _wifi, _portal;
    private readonly bool _multi;
    private readonly object _lock = new();
    private readonly CancellationTokenSource _stop = new();
    private WebApplication? _app;
    private bool _setup;
    private string _state;
    private string? _lastSetupError;
    private bool _audio;
    private Process? _listener;
    private long _bytes;
    private DateTime _lastBytesAt;

    public ReceiverStandIn(Options o)
    {
        _ip = o.Required("--ip");
        _name = o.Required("--name");
        _deviceId = o.Value("--id") ?? "stand-in-" + _ip.Replace('.', '-');
        _pin = o.Value("--pin");
        _resolution = o.Value("--resolution") ?? "Auto";
        _multi = o.Flag("--multi");
        _setup = o.Flag("--setup");
        _wifi = o.Value("--wifi");
        _portal = o.Value("--portal");
        _state = _setup ? "setup" : "idle";
    }

    public static async Task<int> RunAsync(string[] args)
    {
        await using var receiver = new ReceiverStandIn(new Options(args));
        await receiver.StartAsync();
        Console.Error.WriteLine($"receiver {receiver._name} on {receiver._ip}:{ControlPort}; Ctrl+C ends it");
        await receiver._app!.WaitForShutdownAsync();
        return 0;
    }

    public string State { get { lock (_lock) return _state; } }
    public bool AudioOn { get { lock (_lock) return _audio; } }

    public async Task StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://{_ip}:{ControlPort}");
        _app = builder.Build();
        _app.MapGet("/state", () => Results.Json(ReadState()));
        _app.MapGet("/settings", () => Results.Json(new { resolution = _resolution, pinRequired = _pin is not null }));
        _app.MapPost("/start", async (HttpRequest r) => Start(await ReadAsync(r)));
        _app.MapPost("/stop", () => { EndCast(); return Results.Ok(); });
        _app.MapPost("/audio", async (HttpRequest r) =>
        {
            var body = await ReadAsync(r);
            lock (_lock) _audio = body.TryGetProperty("on", out var on) && on.ValueKind == JsonValueKind.True;
            return Results.Ok();
        });
        _app.MapGet("/api/state", () =>
        {
            lock (_lock) return Results.Json(new { state = _setup ? "setup" : "idle", deviceId = _deviceId, lastSetupError = _lastSetupError });
        });
        _app.MapPost("/api/config", async (HttpRequest r) => Configure(await ReadAsync(r)));
        await _app.StartAsync();
        _ = AnnounceAsync(_stop.Token);
        _ = WatchStreamAsync(_stop.Token);
    }

    private object ReadState()
    {
        lock (_lock) return new { state = _state, busy = _state is "connecting" or "streaming", multiStreamingEnabled = _multi };
    }

    /// <summary>401 for a missing or wrong PIN, 409 while a cast runs; else the SRT listener comes up.</summary>
    private IResult Start(JsonElement body)
    {
        lock (_lock)
        {
            if (_pin is not null && Str(body, "pin") != _pin) return Results.Unauthorized();
            if (_state is "connecting" or "streaming") return Results.Conflict();
            _audio = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("audio", out var a) && a.ValueKind == JsonValueKind.True;
            _bytes = 0;
            _listener = Process.Start(new ProcessStartInfo("gst-launch-1.0",
                $"-q srtsrc uri=srt://:{StreamPort} localaddress={_ip} localport={StreamPort} mode=listener latency={CastPipeline.SrtLatencyMs} ! fdsink fd=1")
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            })!;
            _ = CountBytesAsync(_listener);
            _ = _listener.StandardError.ReadToEndAsync();
            _state = "connecting";
            return Results.Ok();
        }
    }

    private async Task CountBytesAsync(Process listener)
    {
        var buffer = new byte[64 * 1024];
        var stream = listener.StandardOutput.BaseStream;
        int n;
        while ((n = await stream.ReadAsync(buffer)) > 0)
            lock (_lock) { _bytes += n; _lastBytesAt = DateTime.UtcNow; }
    }

    /// <summary>Connecting turns streaming once bytes arrive; a stall or a gone listener ends the cast.</summary>
    private async Task WatchStreamAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(250));
        while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
        {
            bool end;
            lock (_lock)
            {
                if (_listener is null) continue;
                if (_bytes > 0 && _state == "connecting") _state = "streaming";
                end = _listener.HasExited || (_state == "streaming" && DateTime.UtcNow - _lastBytesAt > StreamIdleAfter);
            }
            if (end) EndCast();
        }
    }

    private void EndCast()
    {
        lock (_lock)
        {
            try { _listener?.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            _listener = null;
            if (!_setup) _state = "idle";
        }
    }

    /// <summary>One datagram a second from this receiver's own IP to the sender's discovery port.</summary>
    private async Task AnnounceAsync(CancellationToken token)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(_ip), 0));
        var to = new IPEndPoint(IPAddress.Loopback, DiscoveryService.DiscoveryPort);
        while (!token.IsCancellationRequested)
        {
            bool setup;
            lock (_lock) setup = _setup;
            var datagram = JsonSerializer.SerializeToUtf8Bytes(new
            {
                name = _name, deviceId = _deviceId, port = setup ? ControlPort : StreamPort, setup,
            });
            try { await udp.SendAsync(datagram, to, token); } catch (SocketException) { }
            try { await Task.Delay(1000, token); } catch (OperationCanceledException) { }
        }
    }

    /// <summary>Takes the config, then joins and registers in the background, as a device does.</summary>
    private IResult Configure(JsonElement config)
    {
        string? ssid = Str(config, "wifi_ssid");
        if (string.IsNullOrEmpty(ssid)) return Results.Text("wifi_ssid is required", statusCode: 400);
        lock (_lock) _lastSetupError = null;
        _ = Task.Run(async () =>
        {
            await Task.Delay(1000);
            // No network is actually joined. Success is only the string comparison in JoinsWifi,
            // and the one-second delay before it is the only wait, where a device would take the
            // time a real Wi-Fi join needs.
            string? error = JoinsWifi(ssid, Str(config, "wifi_password")) ? await RegisterAsync(config) : SetupErrors.WifiFailed;
            lock (_lock)
            {
                _lastSetupError = error;
                if (error is null) { _setup = false; _state = "idle"; }
            }
            Console.Error.WriteLine($"receiver {_name}: setup {(error is null ? "done" : "failed: " + error)}");
        });
        return Results.Ok();
    }

    /// <summary>The one network this device can join is --wifi SSID:PASSWORD; without it, any.</summary>
    private bool JoinsWifi(string ssid, string? password) =>
        _wifi is null || _wifi == $"{ssid}:{password}";

    /// <summary>Null when the portal took the registration, else the wire error.</summary>
    private async Task<string?> RegisterAsync(JsonElement config)
    {
        if (_portal is null) return SetupErrors.PortalUnreachable;
        string? key = Str(config, "api_key");
        object body = key is not null ? new { api_key = key } : new { connection_code = Str(config, "connection_code") };
        try
        {
            using var response = await Http.PostAsJsonAsync($"{_portal.TrimEnd('/')}/devices/{Uri.EscapeDataString(_deviceId)}/register", body);
            if (response.IsSuccessStatusCode) return null;
            return response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone
                ? SetupErrors.InvalidCode : SetupErrors.PortalUnreachable;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return SetupErrors.PortalUnreachable;
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        EndCast();
        if (_app is not null) await _app.DisposeAsync();
    }
}
