using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;

namespace Sender.Desktop;

/// <summary>
/// Multi-cast: one encode into a local SRT mailbox, and one relay process per receiver that pulls
/// from it, so adding a receiver never costs another encode. <see cref="MultiCastScreens"/> decides
/// what each screen needs; this part only carries it out and feeds it what it sees.
/// </summary>
public partial class StreamingService
{
    /// <summary>How often every receiver's state is read; MultiCastScreens' timings assume a couple of seconds.</summary>
    private static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(2);

    /// <summary>One monotonic clock for every time handed to MultiCastScreens.</summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly object _multiLock = new();
    private readonly Dictionary<string, CastProcess> _relays = new();
    private MultiCastScreens? _screens;
    private CastProcess? _encoder;
    private CancellationTokenSource? _polling;
    private int _mailboxPort;

    public bool IsMultiCasting { get { lock (_multiLock) return _encoder is not null; } }
    public string? MultiCastResolution { get; private set; }

    /// <summary>A screen's state changed, or the multi-cast started or ended.</summary>
    public event Action? MultiCastChanged;
    /// <summary>The encode process ended on its own, which ended the whole multi-cast.</summary>
    public event Action<CastEndReason>? MultiCastEndedUnexpectedly;

    private TimeSpan Now => _clock.Elapsed;

    public IReadOnlyCollection<CastScreen> CurrentMultiCastScreens()
    {
        lock (_multiLock) return _screens?.Screens.ToList() ?? [];
    }

    /// <summary>Starts the encode into the mailbox, then brings in each receiver.</summary>
    public void StartMultiCast(List<ReceiverDevice> targets, ScreenInfo screen)
    {
        if (IsMultiCasting) StopMultiCastAsync().Wait();
        lock (_multiLock)
        {
            _mailboxPort = FreeLoopbackPort();
            _encoder = StartCast(screen, screen.Width, screen.Height, CastPipeline.ToMailbox(_mailboxPort), reason =>
            {
                _logger.Warn("MultiCast", $"Encoder died ({reason})");
                _ = Task.Run(async () =>
                {
                    await StopMultiCastAsync();
                    MultiCastEndedUnexpectedly?.Invoke(reason);
                });
            });
            _screens = new MultiCastScreens();
            MultiCastResolution = screen.Resolution;
            _polling = new CancellationTokenSource();
            _ = PollAsync(_polling.Token);
        }
        foreach (var target in targets) AddScreen(target);
    }

    /// <summary>Brings a receiver into the cast; a failed one starts over.</summary>
    public void AddScreen(ReceiverDevice device)
    {
        CastScreen screen;
        lock (_multiLock)
        {
            var screens = _screens ?? throw new InvalidOperationException("Nothing is being cast. Start casting first.");
            (screen, bool started) = screens.Add(device.IP, device.Port, device.Name, Now);
            if (!started) return;
        }
        Changed();
        _ = AskStartAsync(screen);
    }

    /// <summary>Takes a receiver out: its relay down, and /stop when we started its cast.</summary>
    public async Task RemoveScreenAsync(string ip)
    {
        CastScreen? screen;
        lock (_multiLock)
        {
            screen = _screens?.Remove(ip, Now);
            StopRelay(ip);
        }
        if (screen is null) return;
        Changed();
        if (screen.WeStarted) await PostStopAsync(ip);
    }

    /// <summary>A failed screen starts over.</summary>
    public void RetryScreen(string ip)
    {
        ReceiverDevice? device;
        lock (_multiLock)
        {
            var screen = _screens?.Find(ip);
            if (screen is not { State: ScreenCastState.Failed }) return;
            device = new ReceiverDevice(screen.Name, screen.Ip, screen.Port, false, null, null);
        }
        AddScreen(device);
    }

    /// <summary>Turns a receiver's sound on or off; false when the receiver did not take it.</summary>
    public async Task<bool> SetScreenAudioAsync(string ip, bool on)
    {
        lock (_multiLock)
        {
            if (_screens?.Find(ip) is null) return false;
            _screens.SetAudio(ip, on);
        }
        Changed();
        try
        {
            using var response = await Http.PostAsJsonAsync(ControlUrl(ip, "audio"), new { on });
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>Every relay and the encoder down, /stop to each receiver we started, the speaker restored.</summary>
    public async Task StopMultiCastAsync()
    {
        List<CastScreen> started;
        lock (_multiLock)
        {
            if (_screens is null) return;
            _polling?.Cancel();
            foreach (var ip in _relays.Keys.ToList()) StopRelay(ip);
            _encoder?.Stop();
            _encoder = null;
            started = _screens.Screens.Where(s => s.WeStarted).ToList();
            _screens = null;
            MultiCastResolution = null;
        }
        await Task.WhenAll(started.Select(s => PostStopAsync(s.Ip)));
        RestoreLocalAudio();
        Changed();
    }

    /// <summary>Whether the receiver has multi-streaming on; null when it does not answer.</summary>
    public static async Task<bool?> ReadMultiStreamingAsync(string ip) =>
        await TryReadStateAsync(ip) is { } json ? ReceiverStateJson.MultiStreamingEnabled(json) : null;

    /// <summary>POST /start for one screen, its outcome handed to MultiCastScreens.</summary>
    private async Task AskStartAsync(CastScreen screen)
    {
        StartOutcome outcome;
        try
        {
            outcome = await PostStartAsync(screen.Ip, null, !screen.AudioMuted) switch
            {
                var s when (int)s is >= 200 and <= 299 => StartOutcome.Started,
                HttpStatusCode.Unauthorized => StartOutcome.PinRequired,
                HttpStatusCode.Conflict => StartOutcome.Busy,
                _ => StartOutcome.Error,
            };
        }
        catch (InvalidOperationException)
        {
            outcome = StartOutcome.Error;
        }
        _logger.Info("MultiCast", $"{screen.Name} ({screen.Ip}): start {outcome}");
        Act(screen, screens => screens.OnStartResult(screen.Ip, outcome, Now));
    }

    /// <summary>Reads every screen's receiver state every couple of seconds.</summary>
    private async Task PollAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(PollEvery);
        try
        {
            while (await timer.WaitForNextTickAsync(token))
            {
                await Task.WhenAll(CurrentMultiCastScreens().Select(async screen =>
                {
                    var state = await TryReadStateAsync(screen.Ip, token) is { } json
                        ? ReceiverStateJson.CastState(json) : ReceiverCastState.Unknown;
                    Act(screen, screens => screens.OnPoll(screen.Ip, state, Now));
                }));
            }
        }
        catch (OperationCanceledException) { /* the multi-cast ended */ }
    }

    /// <summary>
    /// Runs one MultiCastScreens step for a screen still in the cast, carries out the action it
    /// asks for, and tells the UI when the screen's state changed.
    /// </summary>
    private void Act(CastScreen screen, Func<MultiCastScreens, ScreenAction> step)
    {
        ScreenAction action;
        bool changed;
        lock (_multiLock)
        {
            if (_screens is null || _screens.Find(screen.Ip) != screen) return;
            var before = (screen.State, screen.Failure);
            action = step(_screens);
            changed = before != (screen.State, screen.Failure);
            switch (action)
            {
                case ScreenAction.StartRelay:
                case ScreenAction.RestartRelay:
                    StartRelay(screen);
                    break;
                case ScreenAction.Rearm:
                    StopRelay(screen.Ip);
                    var delay = _screens.RearmDelay(screen);
                    _ = Task.Delay(delay).ContinueWith(_ => AskStartAsync(screen));
                    break;
            }
        }
        if (action != ScreenAction.None) _logger.Info("MultiCast", $"{screen.Name} ({screen.Ip}): {action}, now {screen.State}");
        if (changed) Changed();
    }

    /// <summary>Caller holds _multiLock.</summary>
    private void StartRelay(CastScreen screen)
    {
        StopRelay(screen.Ip);
        CastProcess? relay = null;
        relay = new CastProcess(_media!.GstLaunchPath!, CastPipeline.Relay(_mailboxPort, screen.Ip, screen.Port),
            _media, _logger, null, "", _ =>
            {
                // Only the relay still serving this screen counts; a replaced one is over already.
                lock (_multiLock) if (!_relays.TryGetValue(screen.Ip, out var current) || current != relay) return;
                Act(screen, screens => screens.OnRelayExited(screen.Ip, Now));
            });
        _relays[screen.Ip] = relay;
    }

    /// <summary>Caller holds _multiLock.</summary>
    private void StopRelay(string ip)
    {
        if (_relays.Remove(ip, out var relay)) relay.Stop();
    }

    private void Changed() => MultiCastChanged?.Invoke();

    private static int FreeLoopbackPort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }
}
