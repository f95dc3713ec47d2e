using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Sender.Desktop;

/// <summary>
/// Talks to the device's own setup portal (http://10.42.0.1:8080) on the hotspot the
/// device opens for setup.
/// </summary>
public class DeviceSetupService
{
    /// <summary>The IP address of the device on its own setup hotspot; SENDER_HOTSPOT_IP overrides it.</summary>
    public static string HotspotIp => Environment.GetEnvironmentVariable("SENDER_HOTSPOT_IP") ?? "10.42.0.1";
    /// <summary>The port the device's own setup portal listens on.</summary>
    public const int HotspotPort = 8080;

    /// <summary>
    /// Used only by ConfigureDeviceAsync. ReadStateAsync is static and logs nothing.
    /// </summary>
    private FileLoggerService _logger;
    public DeviceSetupService(FileLoggerService logger) => _logger = logger;

    public async Task<SetupResult> ConfigureDeviceAsync(string deviceIp, int devicePort,
        string wifiSsid, string wifiPassword, string connectionCode, string? deviceName = null,
        string? eapMethod = null, string? eapIdentity = null, string? eapPassword = null,
        string? phase2Auth = null, string? caCertMode = null, string? domain = null,
        string? anonymousIdentity = null, ResolvedCredentials? credentials = null)
    {
        try
        {
            // The log names the SSID and org slug but leaves out the Wi-Fi password, EAP password
            // and API key.
            _logger.Info("Setup", $"Configuring device at {deviceIp}:{devicePort}. " +
                                 $"SSID: {wifiSsid}, {(credentials is null ? "using connection code" : "pre-resolved key for org " + credentials.OrgSlug)}, name: {deviceName}");

            var json = JsonSerializer.Serialize(ConnectResolve.BuildConfigPayload(
                wifiSsid, wifiPassword, connectionCode, deviceName, credentials, AppConfig.PortalBase,
                eapMethod, eapIdentity, eapPassword, phase2Auth, caCertMode, domain, anonymousIdentity));

            // Uses the shared client with its 10-second timeout. A timeout or refused connection
            // throws and ends up in the catch as a connection error.
            var response = await Http.PostAsync(
                $"http://{deviceIp}:{devicePort}/api/config",
                new StringContent(json, Encoding.UTF8, "application/json"));

            // Any 2xx counts as accepted. The device applies the settings afterwards, so success
            // here does not mean it has joined the network.
            if (response.IsSuccessStatusCode)
            {
                _logger.Info("Setup", "Device accepted configuration");
                return new SetupResult(true, "Device is configuring...", null);
            }
            else
            {
                // The device's body is shown to the user as is and may be empty, leaving
                // "Configuration failed: " with nothing after it.
                var body = await response.Content.ReadAsStringAsync();
                _logger.Warn("Setup", $"Configuration failed: {response.StatusCode} — {body}");
                return new SetupResult(false, $"Configuration failed: {body}", null);
            }
        }
        catch (Exception ex)
        {
            // Every exception, serialization included, becomes a failed SetupResult, so callers
            // never see this method throw.
            _logger.Error("Setup", $"Connection error during setup: {ex.Message}", ex);
            return new SetupResult(false, $"Connection error: {ex.Message}", null);
        }
    }

    /// <summary>
    /// Reads the device's GET /api/state: its reported state, device ID, and last recorded
    /// setup error. Null when the device does not answer in time or answers with an error.
    /// </summary>
    public static async Task<DeviceStateSnapshot?> ReadStateAsync(string deviceIp, int devicePort)
    {
        try
        {
            // This 2-second token covers both the request and the body read, and fires well before
            // the client's 10-second timeout.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            var response = await Http.GetAsync($"http://{deviceIp}:{devicePort}/api/state", cts.Token);
            // An error status gives null, the same as no answer, so callers cannot tell the two
            // apart.
            if (!response.IsSuccessStatusCode) return null;
            // A body that is not valid JSON throws here and is returned as null. A root that is
            // not an object makes every field null instead.
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cts.Token));
            var root = doc.RootElement;
            return new DeviceStateSnapshot(
                JsonStringOrNull(root, "state"),
                JsonStringOrNull(root, "deviceId"),
                JsonStringOrNull(root, "lastSetupError"));
        }
        catch
        {
            // Catches everything, cancellation from the token included, so polling callers only
            // ever see null.
            return null;
        }
    }
    /// <summary>
    /// One static client shared by both methods so connections are reused. Its 10-second timeout
    /// bounds ConfigureDeviceAsync, which has no token of its own.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>Null for an absent, null, or non-string property.</summary>
    private static string? JsonStringOrNull(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
}
