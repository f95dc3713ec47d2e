/*
 * Routes JSON messages from the web UI to the casting, discovery, Wi-Fi, setup, report and update
 * services, and sends replies and events back through the host window. Init builds the services
 * once and turns streaming events into broadcasts. Handle parses each raw message into an action,
 * an optional requestId and a payload, and Dispatch switches on the action. Slow work runs in
 * async handlers or on the thread pool and replies later, matched by requestId. State shared
 * across calls includes the device list from the last scan, the mock-cast flags and the multicast
 * start time. With UseMockDevices set, fixed mock receivers join every listing, and the streaming
 * and setup handlers answer them with timed fake results.
 */
namespace Sender.Desktop;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

// Dispatches the web UI's IPC protocol onto the platform-agnostic core.
public static class IpcBridge
{
    /// <summary>
    /// These fields stay null until Init runs, and Handle, Reply, Broadcast and ShutdownStreaming
    /// use them directly, so Init must come first.
    /// </summary>
    private static FileLoggerService _logger;
    private static IWifi _wifi;
    private static DiscoveryService _discovery;
    private static StreamingService _streaming;
    private static IScreenSource _screens;
    private static ReportService _report;
    private static IAppHost _host;
    private static DeviceSetupService _setup;
    private static PortalConnectService _connect;
    private static SetupConfirmationService _confirm;
    private static UpdateService _updater;
    /// <summary>
    /// Holds the result of the last successful scan and is replaced wholesale by ScanAsync.
    /// StartStreamAsync, FindDevice, ConfigureDeviceAsync and ResolveDevice look devices up here by
    /// deviceId, so a real device is unknown until a scan has found it.
    /// </summary>
    private static List<ReceiverDevice> _devices = new();

    // ---- Simulator mock devices (--ui-test) ----

    private static readonly ReceiverDevice[] MockDevices =
    [
        new("Mock — Living Room TV", "10.99.0.10", 5000, false, "mock-tv01", null),
        new("Mock — Kitchen Display", "10.99.0.11", 5000, false, "mock-kt02", null, false, true),
        new("Mock — Bedroom (4K)", "10.99.0.12", 5000, false, "mock-br03", null),
        new("Mock — New Pi", "10.99.0.20", 8080, true, "mock-setup-lan", null),
        new("Mock — Hotspot Pi", "10.42.0.1", 8080, true, "mock-setup-hs", "SolvoVo-MOCK", true),
    ];

    /// <summary>
    /// When true, the fixed MockDevices are appended to device lists and accepted by the device
    /// lookups. update:check and update:apply also give canned answers instead of calling the
    /// updater.
    /// </summary>
    public static bool UseMockDevices { get; set; }

    /// <summary>
    /// Appends the mocks after the real devices without deduplication. With the flag off, the real
    /// sequence is returned unchanged.
    /// </summary>
    private static IEnumerable<ReceiverDevice> WithMocks(IEnumerable<ReceiverDevice> real) =>
        UseMockDevices ? real.Concat(MockDevices) : real;

    /// <summary>
    /// A device counts as a mock only by its DeviceIdSuffix prefix. A null suffix gives null ==
    /// true, which is false.
    /// </summary>
    private static bool IsMock(ReceiverDevice d) =>
        d.DeviceIdSuffix?.StartsWith("mock-") == true;

    /// <summary>
    /// Only PIN-protected mocks check this value in StartStreamAsync. Any other value, including
    /// null, produces a stream:pinRequired event.
    /// </summary>
    private const string MockPin = "1234";
    /// <summary>
    /// Both the single-cast and the multicast end handlers in Init choose this text when the end
    /// reason is CaptureStopped.
    /// </summary>
    private const string CaptureStoppedMessage =
        "Screen capture stopped on this computer. Try casting again.";
    private const string NoScreenMessage =
        "That screen isn't connected anymore. Choose a screen and try again.";
    /// <summary>
    /// Marks a simulated cast so that StopStreamAsync can end it by clearing flags, without
    /// touching the streaming pipeline.
    /// </summary>
    private static bool _mockStreaming;
    private static ReceiverDevice _mockStreamTarget;

    // ---- MultiCast state ----

    private static long? _multiCastStartedAt;

    /// <summary>Wires the core singletons to a platform. Called once at startup.</summary>
    public static void Init(Platform platform, IAppHost host)
    {
        _host = host;
        _logger = new FileLoggerService();
        _wifi = platform.Wifi;
        _screens = platform.Screens;

        // Services are built in dependency order: ReportService gets the streaming service, and
        // SetupConfirmationService gets the Wi-Fi service and the portal connect service created
        // just above it.
        _discovery = new DiscoveryService(_wifi, _logger);
        _streaming = new StreamingService(_logger, platform.Media, platform.Audio);
        _report = new ReportService(_logger, _streaming);
        _setup = new DeviceSetupService(_logger);
        _connect = new PortalConnectService(_logger);
        _confirm = new SetupConfirmationService(_logger, _wifi, _connect);
        _updater = new UpdateService(_logger, platform.CanSelfUpdate);

        // Detect which encoder the pipeline actually uses, once, in the background —
        // so the share screen can show it before anything is cast.
        _ = Task.Run(() => _streaming.DetectEncoderOnStartup());

        // If the pipeline dies on its own mid-cast (receiver dropped the stream, or
        // the device's decoder choked on the video), don't leave the UI stuck on "Casting".
        _streaming.PipelineDiedUnexpectedly += reason =>
        {
            // Two events go out for one unexpected end: a user-facing error, then stream:stopped
            // with reason connection_lost. The stop sent to the receiver is not awaited, so the
            // handler returns without waiting on the network.
            Broadcast("stream:error", new
            {
                message = reason == CastEndReason.CaptureStopped
                    ? CaptureStoppedMessage
                    : "Streaming stopped: lost the connection to the device " +
                      "(it may have dropped the stream or couldn't display the video). Try casting again."
            });
            Broadcast("stream:stopped", new { reason = "connection_lost" });
            _ = _streaming.SendStopToReceiverAsync();
        };

        // MultiCast: per-screen state changes and unexpected ends
        _streaming.MultiCastChanged += () => Broadcast("multicast:state", MultiCastState());
        // Unlike the single-cast handler, this one sends only the error event. No stream:stopped
        // event follows, and no stop is sent to receivers here.
        _streaming.MultiCastEndedUnexpectedly += reason => Broadcast("stream:error", new
        {
            message = reason == CastEndReason.CaptureStopped
                ? CaptureStoppedMessage
                : "Casting stopped unexpectedly. Try casting again."
        });
    }

    /// <summary>App exit: stop any active cast and restore the local audio output.</summary>
    public static void ShutdownStreaming()
    {
        // Exceptions are swallowed so that exit goes on. Each receiver wait is bounded (3 s for
        // the single cast, 4 s for the multicast), and the bool that Wait returns is discarded.
        try
        {
            // Single-cast and multicast are checked independently, so both are stopped if both are
            // active. The local process is killed before the receiver is told to stop.
            if (_streaming.IsStreaming)
            {
                _logger.Info("Streaming", "App exiting — stopping active cast");
                _streaming.KillLocalProcess();
                _ = _streaming.SendStopToReceiverAsync().Wait(3000);
            }
            if (_streaming.IsMultiCasting)
            {
                _logger.Info("MultiCast", "App exiting, stopping the multi-cast");
                _ = _streaming.StopMultiCastAsync().Wait(4000);
            }
            // Reached even when nothing was casting, so local audio is restored on every normal
            // exit path through the try.
            _streaming.RestoreLocalAudio();
        }
        catch { }
    }

    /// <summary>
    /// Entry point for each raw message from the web UI. JSON that fails to parse, a non-string
    /// action and any exception thrown synchronously inside Dispatch all end up on stderr as a
    /// parse error and are not rethrown.
    /// </summary>
    public static void Handle(string raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // A JSON null action gives null and is treated as missing. Any other non-string kind
            // makes GetString throw, which lands in the catch.
            string? action = root.TryGetProperty("action", out var a) ? a.GetString() : null;
            // requestId must be a JSON number that fits an int. A string id counts as absent, so
            // that request gets no reply. A fractional or out-of-range number makes GetInt32
            // throw.
            int? requestId = root.TryGetProperty("requestId", out var r) && r.ValueKind == JsonValueKind.Number
                ? r.GetInt32() : null;
            if (action is null)
            {
                Console.Error.WriteLine($"[IPC] No action: {raw}");
                return;
            }

            // Clone is needed because doc is disposed when Handle returns, while tasks started by
            // Dispatch keep reading the payload afterwards. A missing payload leaves a default
            // element of kind Undefined, which the payload helpers treat as having no fields.
            var payload = root.TryGetProperty("payload", out var p) ? p.Clone() : default;
            Dispatch(action, payload, requestId);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[IPC] Parse error: {ex.Message}");
        }
    }

    /// <summary>
    /// Each case either replies at once or starts a task with its result discarded, so Dispatch
    /// returns immediately. Replies from different requests can arrive in any order, and the UI
    /// matches them by requestId.
    /// </summary>
    private static void Dispatch(string action, JsonElement payload, int? requestId)
    {
        _logger.Info("IPC", $"← {action}{(requestId.HasValue ? $" #{requestId}" : "")}");
        switch (action)
        {
            case "discovery:list":
                // Answers from the cached list of the last scan, plus mocks, without rescanning.
                Reply(requestId, new { devices = WithMocks(_devices).Select(MapDevice), setupScanBlocked = _wifi.SetupScanBlocked });
                break;

            case "discovery:scan":
                _ = ScanAsync(requestId);
                break;

            case "screens:list":
                Reply(requestId, new { screens = _screens.GetScreens().Select(MapScreen) });
                break;

            case "screen:preview":
                {
                    // index defaults to 0 when the payload lacks it. Capture runs on the thread
                    // pool, and when no screen has that index the reply payload is null, which
                    // serialization drops.
                    int idx = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("index", out var pi) ? pi.GetInt32() : 0;
                    _ = Task.Run(() =>
                    {
                        var screen = _screens.GetScreens().FirstOrDefault(s => s.Index == idx);
                        string? jpeg = screen is not null ? _screens.CapturePreview(screen, 480) : null;
                        Reply(requestId, jpeg is not null ? new { jpeg } : null);
                    });
                    break;
                }

            // Before startup detection finishes, LastEncoder is null, so the reply shows a
            // placeholder encoder and h264 without calling DetectCodec.
            case "encoder:current":
                // The encoder + codec that would be (or are) used by the pipeline.
                Reply(requestId, new
                {
                    encoder = _streaming.LastEncoder ?? "detecting…",
                    codec = _streaming.LastEncoder is not null ? _streaming.DetectCodec() : "h264",
                });
                break;

            case "app:version":
                Reply(requestId, new { version = AppVersion() });
                break;

            case "app:openSetupScanSettings":
                _wifi.OpenSetupScanSettings();
                Reply(requestId, new { ok = true });
                break;

            case "app:features":
                // Multicast support is advertised unconditionally.
                Reply(requestId, new { multiCast = true });
                break;

            case "stream:start":
                // A missing deviceId or pin becomes null despite the ! operators. A null pin means
                // none was entered, which later decides wrongPin. Unlike JStr, a non-string value
                // here makes GetString throw.
                string deviceId = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("deviceId", out var d) ? d.GetString()! : null!;
                string pin = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("pin", out var pp) ? pp.GetString()! : null!;
                // screenIndex goes through JInt, so a missing or non-integer value is passed to
                // ScreenChoice.Resolve as null.
                _ = StartStreamAsync(deviceId, pin, JInt(payload, "screenIndex"), requestId);
                break;

            case "stream:stop":
                _ = StopStreamAsync(requestId);
                break;

            // ---- MultiCast ----

            case "multicast:eligibility":
                _ = MultiCastEligibilityAsync(requestId);
                break;

            case "multicast:state":
                Reply(requestId, MultiCastState());
                break;

            case "multicast:start":
            {
                // Only an array under deviceIds is read; anything else gives an empty list, which
                // StartMultiCastAsync rejects. JSON null elements become null strings, and
                // OfType<string> drops them. ToList runs the query here, so a non-string element
                // throws into Handle's catch.
                var ids = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("deviceIds", out var da) && da.ValueKind == JsonValueKind.Array
                    ? da.EnumerateArray().Select(e => e.GetString()!).OfType<string>().ToList()
                    : new List<string>();
                _ = StartMultiCastAsync(ids, JInt(payload, "screenIndex"), requestId);
                break;
            }

            case "multicast:add":
            {
                // AddScreen runs synchronously on the calling thread. A missing device and an
                // AddScreen failure share one path: a warning log, a stream:error event carrying
                // the message, and ok false.
                var device = FindDevice(JStr(payload, "deviceId"));
                try
                {
                    if (device is null) throw new InvalidOperationException("Device not found. Try scanning again.");
                    _streaming.AddScreen(device);
                    Reply(requestId, new { ok = true });
                }
                catch (Exception ex)
                {
                    _logger.Warn("MultiCast", "Add failed: " + ex.Message);
                    Broadcast("stream:error", new { message = ex.Message });
                    Reply(requestId, new { ok = false });
                }
                break;
            }

            case "multicast:remove":
            {
                // Removal is awaited on the thread pool before replying. A missing ip still gets
                // ok true, without removing anything.
                string ip = JStr(payload, "ip");
                _ = Task.Run(async () =>
                {
                    if (ip is not null) await _streaming.RemoveScreenAsync(ip);
                    Reply(requestId, new { ok = true });
                });
                break;
            }

            case "multicast:retry":
            {
                string ip = JStr(payload, "ip");
                // The retry is started synchronously, and the reply is ok true whether or not an
                // ip was given.
                if (ip is not null) _streaming.RetryScreen(ip);
                Reply(requestId, new { ok = true });
                break;
            }

            case "multicast:audio":
            {
                string ip = JStr(payload, "ip");
                // on is true only for a literal JSON true; an absent value, false or any other
                // type means off. ok carries SetScreenAudioAsync's result and is false without an
                // ip.
                bool on = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("on", out var ao) && ao.ValueKind == JsonValueKind.True;
                _ = Task.Run(async () =>
                {
                    bool ok = ip is not null && await _streaming.SetScreenAudioAsync(ip, on);
                    Reply(requestId, new { ok });
                });
                break;
            }

            case "multicast:stop":
                // The reply is posted only after the multicast stop has been awaited.
                _ = Task.Run(async () =>
                {
                    await _streaming.StopMultiCastAsync();
                    Reply(requestId, new { ok = true });
                });
                break;

            case "log:error":
                // The raw payload text is logged whatever its shape, and no reply is sent even
                // when a requestId is present.
                _logger.Error("JS", payload.GetRawText());
                break;

            case "logs:open":
                // The folder is opened only if it exists and a host is set, but the reply is ok
                // true either way.
                string dir = _logger.LogDirectory;
                if (Directory.Exists(dir)) _host?.OpenFolder(dir);
                Reply(requestId, new { ok = true });
                break;

            case "report:submit":
                {
                    // A missing description passes null to SubmitAsync, which decides what to do
                    // with it.
                    string desc = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("description", out var dEl) ? dEl.GetString() : null;
                    _ = Task.Run(async () =>
                    {
                        var result = await _report.SubmitAsync(desc);
                        Reply(requestId, new { success = result.Success, message = result.Message });
                    });
                    break;
                }

            case "wifi:scan":
                // A failing scan is answered with an empty network list rather than an error, so
                // the UI's request still resolves.
                _ = Task.Run(() =>
                {
                    try
                    {
                        var networks = _wifi.GetVisibleNetworks()
                            .Select(n => new { ssid = n.Ssid, signal = n.Signal });
                        Reply(requestId, new { networks });
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn("Setup", "WiFi scan failed: " + ex.Message);
                        Reply(requestId, new { networks = Array.Empty<object>() });
                    }
                });
                break;

            case "wifi:current":
                Reply(requestId, new { ssid = _wifi.GetCurrentSsid(), onSetup = _wifi.IsOnSetupNetwork() });
                break;

            case "setup:configure":
                _ = ConfigureDeviceAsync(payload, requestId);
                break;

            // Window actions never reply, even with a requestId, and do nothing when no host is
            // set.
            case "window:minimize":      _host?.Minimize(); break;
            case "window:maximize-toggle": _host?.ToggleMaximize(); break;
            case "window:close":         _host?.Close(); break;

            case "update:check":
                // Mock mode answers with a canned available update and never contacts the updater.
                if (UseMockDevices)
                {
                    Reply(requestId, new { available = true, newVersion = "0.2.0-mock" });
                    break;
                }
                _ = Task.Run(async () =>
                {
                    await _updater.CheckForUpdatesAsync();
                    Reply(requestId, new { available = _updater.UpdateAvailable, newVersion = _updater.NewVersion });
                });
                break;

            case "update:apply":
                if (UseMockDevices) { _logger.Info("Update", "[mock] update:apply — would restart app"); Reply(requestId, new { ok = true }); break; }
                // The ok reply is posted only after ApplyAndRestart returns.
                _updater.ApplyAndRestart();
                Reply(requestId, new { ok = true });
                break;

            default:
                // Unknown actions get a reply with no payload when a requestId was given, so a
                // waiting caller is released.
                Console.Error.WriteLine($"[IPC] Unhandled action: {action}");
                if (requestId.HasValue) Reply(requestId, null);
                break;
        }
    }

    // ---- Async handlers ----

    private static async Task ScanAsync(int? requestId)
    {
        // The scanning flag goes true here and false in finally, so the UI indicator clears after
        // success and failure alike. On success the new list goes out twice: as a broadcast for
        // every listener and as the reply to the requester.
        Broadcast("discovery:scanning", new { scanning = true });
        try
        {
            // _devices is replaced only when FindAllAsync succeeds. After a failure the previous
            // list stays in place for later lookups, while the reply shows only the mocks.
            _devices = await _discovery.FindAllAsync();
            var list = WithMocks(_devices).Select(MapDevice).ToList();
            bool blocked = _wifi.SetupScanBlocked;
            Broadcast("discovery:devices", new { devices = list, setupScanBlocked = blocked });
            Reply(requestId, new { devices = list, setupScanBlocked = blocked });
        }
        catch (Exception ex)
        {
            _logger.Error("Discovery", "Scan failed", ex);
            var list = WithMocks(Array.Empty<ReceiverDevice>()).Select(MapDevice).ToList();
            // This failure reply leaves out setupScanBlocked.
            Reply(requestId, new { devices = list });
        }
        finally
        {
            Broadcast("discovery:scanning", new { scanning = false });
        }
    }

    /// <summary>
    /// Checks run in a fixed order: device, then screen, then the mock short-circuit, then the real
    /// pipeline. Each early exit broadcasts a message or PIN prompt and replies with a null
    /// payload; only success replies ok true.
    /// </summary>
    private static async Task StartStreamAsync(string deviceId, string pin, int? screenIndex, int? requestId)
    {
        // Same lookup as FindDevice: real devices first, then mocks only in mock mode.
        var device = _devices.FirstOrDefault(d => DeviceId(d) == deviceId)
                     ?? (UseMockDevices ? MockDevices.FirstOrDefault(d => DeviceId(d) == deviceId) : null);
        if (device is null)
        {
            Broadcast("stream:error", new { message = "Device not found — try scanning again" });
            Reply(requestId, null);
            return;
        }

        var screen = ScreenChoice.Resolve(_screens.GetScreens(), screenIndex);
        if (screen is null)
        {
            Broadcast("stream:error", new { message = NoScreenMessage });
            Reply(requestId, null);
            return;
        }
        _logger.Info("IPC", $"Casting screen: {screen.Name}");

        if (IsMock(device))
        {
            // Example: a PIN-protected mock with pin null reports wrongPin false, and one with pin
            // "0000" reports wrongPin true. Mocks without PinRequired accept any pin.
            if (device.PinRequired && pin != MockPin)
            {
                Broadcast("stream:pinRequired", new { deviceId = DeviceId(device), wrongPin = pin != null });
                Reply(requestId, null);
                return;
            }
            // The 800 ms delay imitates pipeline start-up; no capture or encoder is involved.
            _mockStreaming = true;
            _mockStreamTarget = device;
            await Task.Delay(800);
            Broadcast("stream:started", new
            {
                device = MapDevice(device),
                encoder = "mock-encoder",
                codec = "h264",
                resolution = screen.Resolution,
                startedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            });
            Reply(requestId, new { ok = true });
            return;
        }

        try
        {
            // If LastEncoder is still null after StartAsync, the started event falls back to a
            // fixed encoder name.
            await _streaming.StartAsync(device, screen, pin);
            var startMsg = new
            {
                device = MapDevice(device),
                encoder = _streaming.LastEncoder ?? "mfh264enc",
                codec = _streaming.DetectCodec(),
                resolution = screen.Resolution,
                startedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            Broadcast("stream:started", startMsg);
            Reply(requestId, new { ok = true });
        }
        catch (PinRequiredException)
        {
            // This path always reports wrongPin false, whereas the UnauthorizedAccessException
            // path below reports true whenever a pin was sent.
            Broadcast("stream:pinRequired", new { deviceId = DeviceId(device), wrongPin = false });
            Reply(requestId, null);
        }
        catch (UnauthorizedAccessException)
        {
            Broadcast("stream:pinRequired", new { deviceId = DeviceId(device), wrongPin = pin is not null });
            Reply(requestId, null);
        }
        catch (ReceiverBusyException busy)
        {
            // A busy receiver is reported with the exception's own message and, unlike the generic
            // catch, is not logged as an error.
            Broadcast("stream:error", new { message = busy.Message });
            Reply(requestId, null);
        }
        catch (Exception ex)
        {
            _logger.Error("Streaming", "Start failed", ex);
            Broadcast("stream:error", new { message = ex.Message });
            Reply(requestId, null);
        }
    }

    private static async Task StopStreamAsync(int? requestId)
    {
        // A mock cast ends by clearing the flags after a short delay; the streaming service is not
        // called.
        if (_mockStreaming)
        {
            _mockStreaming = false;
            _mockStreamTarget = null;
            await Task.Delay(200);
            Broadcast("stream:stopped", new { });
            Reply(requestId, new { ok = true });
            return;
        }
        try
        {
            // The local process is killed and the UI told the cast stopped before the receiver is
            // contacted. The stop sent to the receiver is not awaited, so its outcome does not
            // affect the reply.
            _streaming.KillLocalProcess();
            Broadcast("stream:stopped", new { });
            Reply(requestId, new { ok = true });
            // Best-effort tell the receiver to stop, in the background
            _ = _streaming.SendStopToReceiverAsync();
        }
        catch (Exception ex)
        {
            _logger.Error("Streaming", "Stop failed", ex);
            Reply(requestId, new { ok = false });
        }
    }

    /// <summary>
    /// Resolves an IPC deviceId to a discovered device, falling back to the mock
    /// devices under --ui-test (so the flows can be exercised without real hardware).
    /// </summary>
    private static ReceiverDevice FindDevice(string deviceId) =>
        _devices.FirstOrDefault(d => DeviceId(d) == deviceId)
        ?? (UseMockDevices ? MockDevices.FirstOrDefault(d => DeviceId(d) == deviceId) : null);

    // ---- MultiCast handlers ----

    private static async Task MultiCastEligibilityAsync(int? requestId)
    {
        // Only devices that are already set up are probed, and the probes run in parallel. Mocks
        // are not probed and report null. The reply maps each deviceId to its probe result.
        var pairs = await Task.WhenAll(WithMocks(_devices)
            .Where(d => !d.IsSetup)   // needs-setup Pis aren't eligible — they can't cast
            .ToList()
            .Select(async d =>
            {
                string id = DeviceId(d);
                bool? active = IsMock(d) ? null : await StreamingService.ReadMultiStreamingAsync(d.IP);
                return (id, active);
            }));
        Reply(requestId, new { devices = pairs.ToDictionary(p => p.id, p => p.active) });
    }

    private static async Task StartMultiCastAsync(List<string> deviceIds, int? screenIndex, int? requestId)
    {
        try
        {
            // Ids that match no device are dropped silently, and the start fails only when none
            // resolve. Example: ids [a, unknown] start a multicast to a alone.
            var targets = deviceIds.Select(FindDevice).OfType<ReceiverDevice>().ToList();
            if (targets.Count == 0) throw new InvalidOperationException("Device not found. Try scanning again.");
            var screen = ScreenChoice.Resolve(_screens.GetScreens(), screenIndex)
                         ?? throw new InvalidOperationException(NoScreenMessage);
            _logger.Info("MultiCast", $"Casting screen: {screen.Name}");

            // StartMultiCast is synchronous, so it runs on the thread pool. The start time is
            // recorded only after it returns, and the state broadcast and the ok reply follow.
            await Task.Run(() => _streaming.StartMultiCast(targets, screen));
            _multiCastStartedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Broadcast("multicast:state", MultiCastState());
            Reply(requestId, new { ok = true });
        }
        catch (Exception ex)
        {
            _logger.Error("MultiCast", "Start failed", ex);
            Broadcast("stream:error", new { message = ex.Message });
            Reply(requestId, new { ok = false });
        }
    }

    /// <summary>Body of multicast:state (and a no-requestId follow-up broadcast on state changes).</summary>
    private static object MultiCastState() => new
    {
        active = _streaming.IsMultiCasting,
        encoder = _streaming.LastEncoder,
        resolution = _streaming.MultiCastResolution,
        startedAt = _multiCastStartedAt,
        screens = _streaming.CurrentMultiCastScreens().Select(s => new
        {
            ip = s.Ip,
            name = s.Name,
            state = s.State.ToString(),
            failure = s.Failure.ToString(),
            audio = !s.AudioMuted,
        }),
    };

    /// <summary>
    /// Setup flow for a device that needs setup, in this order: check the code, find the device,
    /// redeem the code with the portal, join the device's hotspot if needed, probe until the device
    /// answers, send the configuration, leave the hotspot, then wait for confirmation. Each stage
    /// broadcasts setup:progress, and each failure replies success false with a message.
    /// </summary>
    private static async Task ConfigureDeviceAsync(JsonElement payload, int? requestId)
    {
        try
        {
            // Absent or non-string fields become null. Only the connection code is checked here;
            // the rest go on to the setup service as given.
            string deviceId = JStr(payload, "deviceId");
            string wifiSsid = JStr(payload, "wifiSsid");
            string wifiPass = JStr(payload, "wifiPassword");
            string code = JStr(payload, "connectionCode");
            string deviceName = JStr(payload, "deviceName");
            string eapMethod = JStr(payload, "eapMethod");
            string eapIdentity = JStr(payload, "eapIdentity");
            string eapPassword = JStr(payload, "eapPassword");
            string phase2Auth = JStr(payload, "phase2Auth");
            string caCertMode = JStr(payload, "caCertMode");
            string domain = JStr(payload, "domain");
            string anonymousIdentity = JStr(payload, "anonymousIdentity");

            // The code is checked before the device lookup, so an empty code is rejected even for
            // mock devices.
            if (string.IsNullOrEmpty(code))
            {
                Reply(requestId, new { success = false, message = "Connection code is required" });
                return;
            }

            var device = _devices.FirstOrDefault(d => DeviceId(d) == deviceId)
                         // Mock fallback under --ui-test.
                         ?? (UseMockDevices ? MockDevices.FirstOrDefault(d => DeviceId(d) == deviceId) : null);
            if (device is null)
            {
                Reply(requestId, new { success = false, message = "Device not found — try scanning again" });
                return;
            }

            // Mock setup plays three timed progress steps and succeeds without contacting the
            // portal or the network.
            if (IsMock(device))
            {
                Broadcast("setup:progress", new { step = "configuring", message = "Sending configuration to mock device…" });
                await Task.Delay(1200);
                Broadcast("setup:progress", new { step = "waiting", message = "Mock device is joining the network…" });
                await Task.Delay(1500);
                Broadcast("setup:progress", new { step = "done", message = "Mock device is configured." });
                Reply(requestId, new { success = true, message = "Mock device configured." });
                return;
            }

            // ---- Redeem the portal connection code ----
            Broadcast("setup:progress", new { step = "resolving", message = "Linking code with your organization…" });
            // Only a Rejected result stops the flow. Any other kind continues, and its Credentials
            // are passed to both configuration and confirmation.
            var resolve = await _connect.ResolveAsync(code, DeviceId(device));
            if (resolve.Kind == ResolveKind.Rejected)
            {
                Reply(requestId, new { success = false, message = resolve.Message });
                return;
            }

            // The discovered address and port are used unless the hotspot is joined below, which
            // replaces them with the hotspot gateway values.
            string deviceIp = device.IP;
            int devicePort = device.Port;
            string previousSsid = null;
            bool joinedHotspot = false;

            // Only hotspot-only devices require an explicit network switch to the setup AP.
            if (device.NeedsHotspotConnection && !string.IsNullOrEmpty(device.HotspotSsid))
            {
                Broadcast("setup:progress", new { step = "joining-hotspot", message = $"Connecting to {device.HotspotSsid}…" });
                // ConnectToNetwork blocks, so it runs off-thread. The SSID it returns is kept as
                // previousSsid and handed to LeaveSetupHotspot and the confirmation target.
                var (ok, ssid) = await Task.Run(() => _wifi.ConnectToNetwork(device.HotspotSsid));
                if (!ok)
                {
                    Reply(requestId, new { success = false, message = $"Couldn't connect to {device.HotspotSsid}" });
                    return;
                }
                previousSsid = ssid;
                joinedHotspot = true;

                // The receiver still exposes its API on the hotspot gateway, so point
                // the config request at that address.
                deviceIp = DeviceSetupService.HotspotIp;
                devicePort = DeviceSetupService.HotspotPort;
            }

            // Probe the device until it responds; its state seeds the confirmation target.
            Broadcast("setup:progress", new { step = "probing", message = "Waiting for device to respond…" });
            // Up to 10 reads, the first immediate and each later one after a 2 s pause, so at most
            // 18 s of delay. Example: a device that first answers on the third read is reached
            // after 4 s of delay.
            DeviceStateSnapshot before = null;
            for (int attempt = 0; attempt < 10 && before == null; attempt++)
            {
                if (attempt > 0) await Task.Delay(2000);
                before = await DeviceSetupService.ReadStateAsync(deviceIp, devicePort);
            }
            if (before is null)
            {
                // Probe gave up: leave the hotspot again before reporting the failure.
                await Task.Run(() => _wifi.LeaveSetupHotspot(joinedHotspot, previousSsid));
                Reply(requestId, new { success = false, message = "Couldn't reach the device. Make sure it's powered on and showing the setup screen." });
                return;
            }

            Broadcast("setup:progress", new { step = "configuring", message = "Sending configuration…" });
            // The credentials from the portal redemption above ride along with the Wi-Fi,
            // enterprise-auth and name fields.
            var result = await _setup.ConfigureDeviceAsync(deviceIp, devicePort, wifiSsid, wifiPass, code, deviceName,
                eapMethod, eapIdentity, eapPassword, phase2Auth, caCertMode, domain, anonymousIdentity,
                credentials: resolve.Credentials);
            // Leave the hotspot in the background; the device's reply is already read.
            _ = Task.Run(() => _wifi.LeaveSetupHotspot(joinedHotspot, previousSsid));
            if (!result.Success)
            {
                Reply(requestId, new { success = false, message = result.Message });
                return;
            }

            Broadcast("setup:progress", new { step = "waiting", message = SetupConfirmation.WaitingMessage(wifiSsid) });
            // before.DeviceId, read from the device itself, seeds the target instead of the
            // discovery id. HotspotSsid is set only for devices that needed the hotspot.
            var target = new SetupTarget(
                deviceIp, devicePort, before.DeviceId,
                HotspotSsid: device.NeedsHotspotConnection ? device.HotspotSsid : null,
                PreviousSsid: previousSsid,
                WifiSsid: wifiSsid,
                Credentials: resolve.Credentials);

            // Each confirmation stage is relayed to the UI as setup:progress through this
            // callback.
            var outcome = await _confirm.ConfirmAsync(target, (step, message) =>
                Broadcast("setup:progress", new { step, message }));

            if (outcome.Success)
            {
                // Forget runs only on confirmed success; after a failure the code and device pair
                // are left with the connect service.
                _connect.Forget(code, DeviceId(device));
                Broadcast("setup:progress", new { step = "done", message = outcome.Message });
            }

            // error appears in the reply only when the outcome has one, because null properties
            // are omitted during serialization.
            Reply(requestId, new { success = outcome.Success, message = outcome.Message, error = outcome.Error });
        }
        catch (Exception ex)
        {
            _logger.Error("Setup", "Configure failed", ex);
            Reply(requestId, new { success = false, message = ex.Message });
        }
    }

    // ---- Payload helpers ----

    /// <summary>Reads a string field from the IPC payload, or null</summary>
    private static string JStr(JsonElement payload, string key) =>
        payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.String
            ? e.GetString()
            : null;

    /// <summary>Reads an int field from the IPC payload, or null when absent</summary>
    private static int? JInt(JsonElement payload, string key) =>
        payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var i)
            ? i
            : null;

    /// <summary>Resolves (ip, port) from a deviceId in the payload, falling back to ip/port fields</summary>
    private static (string IP, int Port) ResolveDevice(JsonElement payload)
    {
        // Example: a known device at port 5000 gives (its IP, 8080), and at port 9000 gives (its
        // IP, 9000). An unknown or absent deviceId falls back to the ip field.
        string deviceId = JStr(payload, "deviceId");
        if (deviceId is not null)
        {
            var found = _devices.FirstOrDefault(d => DeviceId(d) == deviceId);
            if (found is not null) return (found.IP, found.Port == 5000 ? 8080 : found.Port);
        }
        string ip = JStr(payload, "ip");
        // The port defaults to 8080 when absent or not a JSON number.
        int port = payload.TryGetProperty("port", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32() : 8080;
        return (ip, port);
    }

    /// <summary>
    /// The id is the suffix when present, else the name. Lookups take the first match, so devices
    /// without a suffix that share a name resolve to the first one.
    /// </summary>
    private static string DeviceId(ReceiverDevice d) => d.DeviceIdSuffix ?? d.Name;

    /// <summary>
    /// kind is needs-setup when IsSetup is true, else online. lastSeen is the time of mapping, so
    /// each listing stamps the current time on every device.
    /// </summary>
    private static object MapDevice(ReceiverDevice d) => new
    {
        deviceId = DeviceId(d),
        name = d.Name,
        ip = d.IP,
        port = d.Port,
        kind = d.IsSetup ? "needs-setup" : "online",
        needsHotspotConnection = d.NeedsHotspotConnection,
        hotspotSsid = d.HotspotSsid,
        pinRequired = d.PinRequired,
        model = (string)null,
        lastSeen = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
    };

    /// <summary>
    /// The shape of one entry in the screens:list reply.
    /// </summary>
    private static object MapScreen(ScreenInfo s) => new
    {
        index = s.Index,
        name = s.Name,
        width = s.Width,
        height = s.Height,
        resolution = s.Resolution,
        primary = s.Primary,
    };

    private static string AppVersion()
    {
        // The app version rides in the assembly's informational version; an unset
        // 1.0.0 means a dev build.
        var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        string info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrEmpty(info))
        {
            // A '+' at index 0 is not treated as a separator, so that string is kept whole.
            int plus = info.IndexOf('+');
            string clean = plus > 0 ? info.Substring(0, plus) : info;
            return clean == "1.0.0" ? "dev" : clean;
        }
        var v = asm.GetName().Version;
        return v is null || v.ToString() == "1.0.0.0" ? "dev" : $"{v.Major}.{v.Minor}.{v.Build}";
    }

    // ---- Wire helpers ----

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Nothing is sent or logged without a requestId. The envelope is {requestId, payload}, and
    /// because nulls are omitted, a null payload reaches the UI as the id alone.
    /// </summary>
    public static void Reply(int? requestId, object payload)
    {
        if (!requestId.HasValue) return;
        Post(JsonSerializer.Serialize(new { requestId = requestId.Value, payload }, JsonOpts));
        _logger.Info("IPC", $"→ reply #{requestId}");
    }

    /// <summary>
    /// Events go out as {event, payload} whether or not any request is pending. The @ only escapes
    /// the keyword, so the JSON property is named event.
    /// </summary>
    public static void Broadcast(string @event, object payload)
    {
        Post(JsonSerializer.Serialize(new { @event, payload }, JsonOpts));
        _logger.Info("IPC", $"→ {@event}");
    }

    /// <summary>Posts an outbound IPC message to the host window.</summary>
    private static void Post(string json) => _host?.Post(json);
}
