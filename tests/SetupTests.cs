/*
 * Runs receiver setup and problem reports end to end. PortalAsync serves a portal at
 * Bridge.PortalUrl that accepts code 123456 and treats 654321 as expired. NewReceiverAsync starts
 * a receiver in setup mode that expects network Home with password secret. Configure asks
 * setup:configure through the Bridge, and the tests check the reply message, progress events and
 * the receiver's later state. The cases are a direct receiver, a hotspot receiver, refused codes,
 * a wrong Wi-Fi password and no portal at all.
 */
using System.IO.Compression;
using System.Text.Json;
using Sender.Desktop.Stubs;

namespace Sender.Desktop.Tests;

public class SetupTests
{
    private static Bridge Ui => Bridge.Instance;

    /// <summary>
    /// An empty reports argument falls back to a shared temp folder; only the report test passes
    /// its own directory, so it can find the uploaded zip.
    /// </summary>
    private static async Task<PortalStandIn> PortalAsync(string reports = "")
    {
        var portal = new PortalStandIn(new Options(["--urls", Bridge.PortalUrl, "--code", "123456", "--expired", "654321",
            "--reports", reports.Length > 0 ? reports : Path.Combine(Path.GetTempPath(), "portal-tests")]));
        await portal.StartAsync();
        return portal;
    }

    private static Task<ReceiverStandIn> NewReceiverAsync(string ip, string id) => Receivers.StartAsync(
        "--ip", ip, "--name", "New TV", "--id", id, "--setup", "--wifi", "Home:secret", "--portal", Bridge.PortalUrl);

    private static JsonElement Configure(string deviceId, string? code, string password = "secret") =>
        Ui.Ask("setup:configure", new { deviceId, wifiSsid = "Home", wifiPassword = password, connectionCode = code }, 60);

    [Fact]
    public async Task SetupRegistersTheReceiverWhichThenShowsOnline()
    {
        await using var portal = await PortalAsync();
        await using var tv = await NewReceiverAsync("127.0.0.32", "new-32");
        Ui.Ask("discovery:scan");
        Ui.Forget();

        var reply = Configure("new-32", "123456");
        Assert.Equal("Device registered successfully.", reply.GetProperty("message").GetString());
        Assert.True(reply.GetProperty("success").GetBoolean());
        Ui.Event("setup:progress", p => p.GetProperty("step").GetString() == "done");

        var found = Ui.Ask("discovery:scan").GetProperty("devices").EnumerateArray().Single(d => d.GetProperty("deviceId").GetString() == "new-32");
        // After setup the device is listed as online on port 5000 rather than as a setup entry.
        Assert.Equal(("online", 5000), (found.GetProperty("kind").GetString(), found.GetProperty("port").GetInt32()));
    }

    [Fact]
    public async Task AHotspotReceiverIsJoinedConfiguredAndLeft()
    {
        await using var portal = await PortalAsync();
        await using var tv = await NewReceiverAsync(Bridge.HotspotIp, "hotspot-39");
        Ui.Ask("discovery:scan");
        Ui.Forget();

        // The hotspot receiver is configured through id T1, the hotspot entry, not through its own
        // id.
        var reply = Configure("T1", "123456");
        Assert.True(reply.GetProperty("success").GetBoolean(), reply.ToString());
        Ui.Event("setup:progress", p => p.GetProperty("step").GetString() == "joining-hotspot");
        Assert.Equal("idle", tv.State);
        await Task.Delay(500);
        // After the short wait, wifi:current must report Home.
        Assert.Equal("Home", Ui.Ask("wifi:current").GetProperty("ssid").GetString());
    }

    [Fact]
    public async Task ThePortalsAnswersToACodeReachTheUser()
    {
        await using var portal = await PortalAsync();
        await using var tv = await NewReceiverAsync("127.0.0.33", "new-33");
        Ui.Ask("discovery:scan");

        // Missing, unknown and expired codes each get their own message, and the receiver still
        // reports setup afterwards.
        Assert.Equal("Connection code is required", Configure("new-33", null).GetProperty("message").GetString());
        Assert.Contains("wasn't recognized", Configure("new-33", "111111").GetProperty("message").GetString());
        Assert.Contains("has expired", Configure("new-33", "654321").GetProperty("message").GetString());
        Assert.Equal("setup", (await JsonDocument.ParseAsync(await new HttpClient().GetStreamAsync("http://127.0.0.33:8080/api/state")))
            .RootElement.GetProperty("state").GetString());
    }

    [Fact]
    public async Task AWrongWifiPasswordIsReportedFromTheDevice()
    {
        await using var portal = await PortalAsync();
        await using var tv = await NewReceiverAsync("127.0.0.34", "new-34");
        Ui.Ask("discovery:scan");

        var reply = Configure("new-34", "123456", password: "wrong");
        Assert.Equal(SetupErrorMessages.For(SetupErrors.WifiFailed), reply.GetProperty("message").GetString());
        Assert.Equal(SetupErrors.WifiFailed, reply.GetProperty("error").GetString());
    }

    [Fact]
    public async Task WithThePortalDownTheDeviceTriesTheCodeAndSetupEndsPlainly()
    {
        // No portal is started here, so configure fails with the Blocked message naming network
        // Home.
        await using var tv = await NewReceiverAsync("127.0.0.35", "new-35");
        Ui.Ask("discovery:scan");

        var reply = Configure("new-35", "123456");
        Assert.False(reply.GetProperty("success").GetBoolean());
        Assert.Equal(SetupErrorMessages.Blocked("Home"), reply.GetProperty("message").GetString());
    }

    [Fact]
    public async Task AReportUploadsTodaysLogAndFailsPlainlyWithThePortalDown()
    {
        // A fresh directory lets Single find exactly the zip this upload produced.
        string reports = Directory.CreateTempSubdirectory("reports-").FullName;
        await using (var portal = await PortalAsync(reports))
        {
            var reply = Ui.Ask("report:submit", new { description = "the picture froze" });
            Assert.Equal("Report submitted!", reply.GetProperty("message").GetString());
        }
        using var zip = ZipFile.OpenRead(Directory.GetFiles(reports, "*.zip").Single());
        // The zip must hold the log file named with today's local date.
        Assert.Contains(zip.Entries, e => e.Name == $"solvovo-{DateTime.Now:yyyy-MM-dd}.log");

        // The portal was disposed when its block ended, so this upload fails and the message
        // begins with Failed.
        var down = Ui.Ask("report:submit", new { description = "again" });
        Assert.False(down.GetProperty("success").GetBoolean());
        Assert.StartsWith("Failed", down.GetProperty("message").GetString());
    }
}
