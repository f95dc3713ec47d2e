using System.Text.Json;

namespace Sender.Desktop.Tests;

public class AppTests
{
    private static Bridge Ui => Bridge.Instance;

    [Fact]
    public void ScreensAreListedAndPreviewedAsJpeg()
    {
        // BuildPlatform hands in StandInScreens, whose list has two screens with only the first
        // marked primary.
        var screens = Ui.Ask("screens:list").GetProperty("screens").EnumerateArray().ToList();
        Assert.Equal(2, screens.Count);
        Assert.Single(screens, s => s.GetProperty("primary").GetBoolean());

        var preview = Ui.Ask("screen:preview", new { index = 1 }).GetProperty("jpeg").GetString()!;
        Assert.StartsWith("data:image/jpeg;base64,", preview);
        var jpeg = Convert.FromBase64String(preview["data:image/jpeg;base64,".Length..]);
        // Every JPEG file starts with the start-of-image marker FF D8, so this proves the preview
        // is a real encoded frame.
        Assert.Equal([0xFF, 0xD8], jpeg[..2]);
        // Index 7 matches no screen, so the reply carries no payload and Ask returns a default
        // element.
        Assert.Equal(JsonValueKind.Undefined, Ui.Ask("screen:preview", new { index = 7 }).ValueKind);
    }

    [Fact]
    public void AppWindowLogAndUpdateActionsAnswer()
    {
        Assert.False(string.IsNullOrEmpty(Ui.Ask("app:version").GetProperty("version").GetString()));
        Assert.True(Ui.Ask("app:features").GetProperty("multiCast").GetBoolean());
        Assert.True(Ui.Ask("logs:open").GetProperty("ok").GetBoolean());
        string message = "from the page " + Guid.NewGuid();
        Ui.Send("log:error", new { message });
        // FileShare.ReadWrite lets this read open the log while it is still open for writing
        // elsewhere.
        using (var log = new StreamReader(new FileStream(Path.Combine(Ui.OpenedFolder!, $"solvovo-{DateTime.Now:yyyy-MM-dd}.log"),
                   FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            Assert.Contains(message, log.ReadToEnd());
        // The count is checked right after Send, with no wait, so this relies on window:close
        // reaching Bridge.Close before Handle returns.
        int closes = Ui.Closes;
        Ui.Send("window:close");
        Assert.Equal(closes + 1, Ui.Closes);

        // Not installed through Velopack here, so there is never an update to offer.
        Assert.False(Ui.Ask("update:check").GetProperty("available").GetBoolean());
        Assert.True(Ui.Ask("update:apply").GetProperty("ok").GetBoolean());
        Assert.Equal(JsonValueKind.Undefined, Ui.Ask("no:such-action").ValueKind);
    }

    [Fact]
    public void UiTestModeShowsMocksAndAMockCastNeedsItsPin()
    {
        // UseMockDevices is a process-wide static; the finally block resets it so later tests see
        // real devices again.
        IpcBridge.UseMockDevices = true;
        try
        {
            var devices = Ui.Ask("discovery:list").GetProperty("devices").EnumerateArray()
                .Select(d => d.GetProperty("deviceId").GetString()).ToList();
            Assert.Contains("mock-kt02", devices);

            // Clears earlier posts so that the pinRequired event waited for is the one this start
            // causes, not a leftover.
            Ui.Forget();
            Assert.Equal(JsonValueKind.Undefined, Ui.Ask("stream:start", new { deviceId = "mock-kt02" }).ValueKind);
            Assert.False(Ui.Event("stream:pinRequired").GetProperty("wrongPin").GetBoolean());
            Assert.True(Ui.Ask("stream:start", new { deviceId = "mock-kt02", pin = "1234" }).GetProperty("ok").GetBoolean());
            Assert.Equal("mock-encoder", Ui.Event("stream:started").GetProperty("encoder").GetString());
            Assert.True(Ui.Ask("stream:stop").GetProperty("ok").GetBoolean());

            Assert.Equal("0.2.0-mock", Ui.Ask("update:check").GetProperty("newVersion").GetString());
        }
        finally
        {
            IpcBridge.UseMockDevices = false;
        }
    }
}
