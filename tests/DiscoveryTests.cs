/*
 * Tests device discovery end to end. Receivers are started on separate loopback addresses, a scan
 * is asked for through the shared Bridge, and its reply, the devices broadcast and a later list
 * are checked against one another. The second test announces a device with raw UDP datagrams
 * instead of a started receiver. Summary reduces each device to the four fields the asserts
 * compare.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Sender.Desktop.Tests;

public class DiscoveryTests
{
    private static Bridge Ui => Bridge.Instance;

    [Fact]
    public async Task ScanListsReceiversWithTheirPinAndTheSetupHotspot()
    {
        await using var open = await Receivers.StartAsync("--ip", "127.0.0.12", "--name", "Open", "--id", "open-1");
        await using var locked = await Receivers.StartAsync("--ip", "127.0.0.13", "--name", "Locked", "--id", "locked-1", "--pin", "1234");
        Ui.Forget();

        var reply = Ui.Ask("discovery:scan");
        var broadcast = Ui.Event("discovery:devices");
        var devices = reply.GetProperty("devices").EnumerateArray().ToDictionary(d => d.GetProperty("deviceId").GetString()!);

        Assert.Equal(("127.0.0.12", 5000, "online", false), Summary(devices["open-1"]));
        Assert.Equal(("127.0.0.13", 5000, "online", true), Summary(devices["locked-1"]));
        // T1 is expected even though neither started receiver has that id; it must sit at
        // DeviceSetupService.HotspotIp on port 8080 with kind needs-setup.
        var hotspot = devices["T1"];
        Assert.Equal((DeviceSetupService.HotspotIp, 8080, "needs-setup", false), Summary(hotspot));
        Assert.True(hotspot.GetProperty("needsHotspotConnection").GetBoolean());
        // The devices broadcast must carry as many entries as the scan reply.
        Assert.Equal(devices.Count, broadcast.GetProperty("devices").GetArrayLength());
        Assert.Contains(Ui.Ask("discovery:list").GetProperty("devices").EnumerateArray(),
            d => d.GetProperty("deviceId").GetString() == "locked-1");
    }

    [Fact]
    public async Task AReceiverThatDoesNotAnswerSettingsIsStillListed()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.14"), 0));
        using var cts = new CancellationTokenSource();
        var announce = Task.Run(async () =>
        {
            var datagram = Encoding.UTF8.GetBytes("""{"name":"Silent","deviceId":"silent-1","port":5000,"setup":false}""");
            // Sending every 500 ms until cancelled keeps datagrams arriving for however long the
            // scan listens.
            while (!cts.IsCancellationRequested)
            {
                await udp.SendAsync(datagram, new IPEndPoint(IPAddress.Loopback, DiscoveryService.DiscoveryPort));
                await Task.Delay(500);
            }
        });

        var devices = Ui.Ask("discovery:scan").GetProperty("devices").EnumerateArray();
        // Cancel only after the scan returns, then await the loop so the socket outlives any
        // pending send.
        cts.Cancel();
        await announce;

        var silent = Assert.Single(devices, d => d.GetProperty("deviceId").GetString() == "silent-1");
        Assert.Equal(("127.0.0.14", 5000, "online", false), Summary(silent));
    }

    private static (string?, int, string?, bool) Summary(JsonElement d) => (
        d.GetProperty("ip").GetString(), d.GetProperty("port").GetInt32(),
        d.GetProperty("kind").GetString(), d.GetProperty("pinRequired").GetBoolean());
}
