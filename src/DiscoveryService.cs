using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Sender.Desktop;

/// <summary>
/// Finds receivers: each one announces itself with a UDP datagram every second, so listening a
/// little longer than that hears every receiver that is up. Setup hotspots come from the Wi-Fi
/// scan instead, because a device on its own hotspot is not on this network yet.
/// </summary>
public class DiscoveryService
{
    /// <summary>The port every receiver sends its announcement to.</summary>
    public const int DiscoveryPort = 5001;

    /// <summary>Long enough to hear each receiver's one-per-second datagram at least twice.</summary>
    private static readonly TimeSpan ListenFor = TimeSpan.FromSeconds(3);

    /// <summary>A receiver that doesn't answer /settings in this time is listed without its PIN flag.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(2) };

    private readonly IWifi _wifi;
    private readonly FileLoggerService _logger;

    public DiscoveryService(IWifi wifi, FileLoggerService logger)
    {
        _wifi = wifi;
        _logger = logger;
    }

    /// <summary>
    /// One device per receiver heard (keyed by the datagram's source IP), then one per setup hotspot.
    /// </summary>
    public async Task<List<ReceiverDevice>> FindAllAsync()
    {
        var heard = await ListenAsync();
        var devices = (await Task.WhenAll(heard.Values.Select(WithSettingsAsync))).ToList();

        try
        {
            foreach (var ssid in _wifi.FindSetupHotspots())
                devices.Add(new ReceiverDevice(ssid, DeviceSetupService.HotspotIp, DeviceSetupService.HotspotPort,
                    true, ssid[WifiExtensions.SetupSsidPrefix.Length..], ssid, NeedsHotspotConnection: true));
        }
        catch (Exception ex)
        {
            _logger.Warn("Discovery", "Setup hotspot scan failed: " + ex.Message);
        }
        _logger.Info("Discovery", $"Found {devices.Count} device(s)");
        return devices;
    }

    private async Task<Dictionary<string, ReceiverDevice>> ListenAsync()
    {
        var heard = new Dictionary<string, ReceiverDevice>();
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, DiscoveryPort));
        using var cts = new CancellationTokenSource(ListenFor);
        while (!cts.IsCancellationRequested)
        {
            UdpReceiveResult datagram;
            try { datagram = await udp.ReceiveAsync(cts.Token); }
            catch (OperationCanceledException) { break; }

            string ip = datagram.RemoteEndPoint.Address.ToString();
            try
            {
                using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(datagram.Buffer));
                var root = doc.RootElement;
                heard[ip] = new ReceiverDevice(
                    root.GetProperty("name").GetString()!, ip, root.GetProperty("port").GetInt32(),
                    root.TryGetProperty("setup", out var s) && s.ValueKind == JsonValueKind.True,
                    root.TryGetProperty("deviceId", out var id) ? id.GetString() : null, null);
            }
            catch (Exception ex)
            {
                _logger.Warn("Discovery", $"Ignored an announcement from {ip}: {ex.Message}");
            }
        }
        return heard;
    }

    /// <summary>Adds the PIN flag from the receiver's settings; a setup-mode device has none yet.</summary>
    private async Task<ReceiverDevice> WithSettingsAsync(ReceiverDevice device)
    {
        if (device.IsSetup) return device;
        try
        {
            var json = await Http.GetStringAsync(StreamingService.ControlUrl(device.IP, "settings"));
            return device with { PinRequired = ReceiverSettingsParser.Parse(json).PinRequired };
        }
        catch (Exception ex)
        {
            _logger.Warn("Discovery", $"No settings from {device.Name} ({device.IP}): {ex.Message}");
            return device;
        }
    }
}
