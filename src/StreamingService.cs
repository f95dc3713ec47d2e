using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;

namespace Sender.Desktop;

/// <summary>
/// Runs casts: one gst-launch process that captures, encodes and sends a screen to a receiver, and
/// the receiver's control calls around it (port 8080 of the receiver's IP, see the wire contract).
/// </summary>
public partial class StreamingService
{
    /// <summary>The software encoder every machine has; the fallback when no hardware encoder works.</summary>
    public const string SoftwareEncoder = "x264enc";

    /// <summary>Frame rate every cast is captured at.</summary>
    private const int Fps = 30;

    /// <summary>Short enough that a dead receiver fails a start quickly, long enough for a slow one.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    private readonly FileLoggerService _logger;
    private readonly IMediaBackend? _media;
    private readonly ISystemAudio _audio;
    private readonly object _detectLock = new();

    private CastProcess? _cast;
    private ReceiverDevice? _castTarget;
    /// <summary>The speaker's mute state before the first cast muted it; null when nothing was changed.</summary>
    private bool? _speakerMutedBefore;

    public StreamingService(FileLoggerService logger, IMediaBackend? media, ISystemAudio audio)
    {
        _logger = logger;
        _media = media;
        _audio = audio;
    }

    /// <summary>The encoder element the pipeline uses; null until detection has run.</summary>
    public string? LastEncoder { get; private set; }

    public bool IsStreaming => _cast is { HasExited: false };

    /// <summary>A single cast ended without <see cref="KillLocalProcess"/>.</summary>
    public event Action<CastEndReason>? PipelineDiedUnexpectedly;

    /// <summary>
    /// Picks the first hardware encoder that exists and really encodes a few frames, else x264.
    /// Runs once; later calls return at once.
    /// </summary>
    public void DetectEncoderOnStartup()
    {
        lock (_detectLock)
        {
            if (LastEncoder is not null) return;
            string chosen = SoftwareEncoder;
            try
            {
                if (_media is { GstInspectPath: not null, GstLaunchPath: not null }
                    && _media.HardwareProbeElements.All(Exists))
                {
                    chosen = _media.HardwareEncoders.FirstOrDefault(e =>
                        Exists(e) && RunsToEnd(_media.GstLaunchPath, $"{_media.HardwareProbeSource} ! {e} ! fakesink"))
                        ?? SoftwareEncoder;
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("Streaming", "Encoder probe failed: " + ex.Message);
            }
            LastEncoder = chosen;
            _logger.Info("Streaming", $"Encoder: {chosen}");
        }
    }

    /// <summary>The codec the encoder in use produces.</summary>
    public string DetectCodec() => LastEncoder?.Contains("265") == true ? "h265" : "h264";

    /// <summary>
    /// Asks the receiver for the cast, then starts the pipeline into its SRT listener. Throws
    /// <see cref="PinRequiredException"/>, <see cref="UnauthorizedAccessException"/> (PIN refused),
    /// <see cref="ReceiverBusyException"/>, or an exception with a readable message.
    /// </summary>
    public async Task StartAsync(ReceiverDevice device, ScreenInfo screen, string? pin)
    {
        KillLocalProcess();
        var settings = ReceiverSettingsParser.Parse(await ReceiverGetAsync(device.IP, "settings"));
        if (settings.PinRequired && string.IsNullOrEmpty(pin)) throw new PinRequiredException();
        if (ReceiverStateJson.IsBusy(await ReceiverGetAsync(device.IP, "state"))) throw new ReceiverBusyException();

        switch (await PostStartAsync(device.IP, pin, _audio.IsSupported))
        {
            case HttpStatusCode.Unauthorized: throw new UnauthorizedAccessException("The PIN was not accepted.");
            case HttpStatusCode.Conflict: throw new ReceiverBusyException();
            case var status when (int)status is < 200 or > 299:
                throw new InvalidOperationException($"{device.Name} refused the cast (HTTP {(int)status}).");
        }

        var (width, height) = Size(settings.Resolution, screen);
        _castTarget = device;
        _cast = StartCast(screen, width, height, CastPipeline.ToReceiver(device.IP, device.Port), reason =>
        {
            _logger.Warn("Streaming", $"Pipeline died ({reason})");
            if (!IsMultiCasting) RestoreLocalAudio();
            PipelineDiedUnexpectedly?.Invoke(reason);
        });
        _logger.Info("Streaming", $"Casting to {device.Name} ({device.IP}) at {width}x{height} with {LastEncoder}");
    }

    /// <summary>
    /// Ends the local pipeline and audio capture, and gives the speaker back unless a multi-cast
    /// still holds it; the receiver is told apart.
    /// </summary>
    public void KillLocalProcess()
    {
        _cast?.Stop();
        _cast = null;
        if (!IsMultiCasting) RestoreLocalAudio();
    }

    /// <summary>POST /stop to the receiver of the last cast; true when it took it.</summary>
    public async Task<bool> SendStopToReceiverAsync() =>
        _castTarget is { } target && await PostStopAsync(target.IP);

    /// <summary>Puts the speaker back as it was before a cast muted it.</summary>
    public void RestoreLocalAudio()
    {
        if (_speakerMutedBefore is not bool before) return;
        _audio.SetSpeakerMuted(before);
        _speakerMutedBefore = null;
    }

    // ---- Shared by the single cast and the multi-cast ----

    /// <summary>
    /// Starts the encode process for a screen into the given sink, with the sound fed to its stdin
    /// and the speaker muted for the cast.
    /// </summary>
    private CastProcess StartCast(ScreenInfo screen, int width, int height, string sink, Action<CastEndReason> died)
    {
        var media = _media ?? throw new InvalidOperationException("Casting isn't available: no media backend was found.");
        string launch = media.GstLaunchPath ?? throw new InvalidOperationException("Casting isn't available: GStreamer wasn't found.");
        DetectEncoderOnStartup();
        bool hardware = LastEncoder != SoftwareEncoder;
        string capture = media.CaptureSource(screen, width, height, Fps, hardware);
        string pipeline = CastPipeline.Encode(capture, EncoderElement(LastEncoder!), _audio.IsSupported,
            _audio.SampleRate, _audio.Channels, sink);

        if (_audio.IsSupported && _speakerMutedBefore is null)
        {
            _speakerMutedBefore = _audio.IsSpeakerMuted();
            _audio.SetSpeakerMuted(true);
        }
        return new CastProcess(launch, pipeline, media, _logger, _audio.IsSupported ? _audio : null,
            capture, died);
    }

    /// <summary>x264 is tuned for live latency; a hardware encoder runs with its own defaults.</summary>
    private static string EncoderElement(string encoder) => encoder == SoftwareEncoder
        ? "x264enc tune=zerolatency speed-preset=ultrafast bitrate=6000 key-int-max=60"
        : encoder;

    /// <summary>The receiver's resolution setting, "Auto" being the screen's own size.</summary>
    private static (int Width, int Height) Size(string resolution, ScreenInfo screen)
    {
        var parts = resolution.Split('x');
        return parts.Length == 2 && int.TryParse(parts[0], out int w) && int.TryParse(parts[1], out int h)
            ? (w, h)
            : (screen.Width, screen.Height);
    }

    private bool Exists(string element) => RunsToEnd(_media!.GstInspectPath!, $"--exists {element}");

    private static bool RunsToEnd(string exe, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        })!;
        p.StandardOutput.ReadToEndAsync();
        p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(10_000)) { p.Kill(true); return false; }
        return p.ExitCode == 0;
    }

    /// <summary>A receiver control API address, shared with discovery's /settings read.</summary>
    internal static string ControlUrl(string ip, string path) => $"http://{ip}:{DeviceSetupService.HotspotPort}/{path}";

    /// <summary>A GET on the receiver's control API; a refused or failed call reads as a plain message.</summary>
    private static async Task<string> ReceiverGetAsync(string ip, string path)
    {
        try
        {
            using var response = await Http.GetAsync(ControlUrl(ip, path));
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw Unreachable(ip, ex);
        }
    }

    /// <summary>GET /state; null when the receiver does not answer.</summary>
    private static async Task<string?> TryReadStateAsync(string ip, CancellationToken token = default)
    {
        try { return await Http.GetStringAsync(ControlUrl(ip, "state"), token); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return null; }
    }

    private static InvalidOperationException Unreachable(string ip, Exception ex) =>
        new($"Couldn't reach the device at {ip}. Make sure it's on and on this network.", ex);

    /// <summary>POST /start; the status tells started (2xx), PIN (401) or busy (409).</summary>
    private static async Task<HttpStatusCode> PostStartAsync(string ip, string? pin, bool audio)
    {
        try
        {
            using var response = await Http.PostAsJsonAsync(ControlUrl(ip, "start"), new { pin, audio });
            return response.StatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw Unreachable(ip, ex);
        }
    }

    private static async Task<bool> PostStopAsync(string ip)
    {
        try
        {
            using var response = await Http.PostAsync(ControlUrl(ip, "stop"), null);
            return response.IsSuccessStatusCode;
        }
        catch (Exception) { return false; }
    }
}
