using System.Diagnostics;
using System.Net.Http.Json;
using Sender.Desktop.Stubs;

namespace Sender.Desktop.Tests;

public class CastTests
{
    private static Bridge Ui => Bridge.Instance;

    /// <summary>
    /// A scan runs before any stream:start so the device id can be looked up. Forget then drops the
    /// scan's posts, so later waits see only the cast's.
    /// </summary>
    private static async Task<ReceiverStandIn> ScannedReceiverAsync(params string[] args)
    {
        var receiver = await Receivers.StartAsync(args);
        Ui.Ask("discovery:scan");
        Ui.Forget();
        return receiver;
    }

    [Fact]
    public async Task CastStreamsToTheReceiverUntilStopped()
    {
        await using var tv = await ScannedReceiverAsync("--ip", "127.0.0.22", "--name", "TV", "--id", "tv-22");

        // Unmutes first, so the later muted check shows that the cast did it rather than state
        // left from an earlier test.
        Ui.Speaker.SetSpeakerMuted(false);
        Assert.True(Ui.Ask("stream:start", new { deviceId = "tv-22" }).GetProperty("ok").GetBoolean());
        var started = Ui.Event("stream:started");
        // x264enc is expected because the one hardware encoder StandInMedia names, mfh264enc, is
        // not found on this machine, and probing falls back to x264.
        Assert.Equal(("x264enc", "h264", "1280x720"), (started.GetProperty("encoder").GetString(),
            started.GetProperty("codec").GetString(), started.GetProperty("resolution").GetString()));
        Assert.Equal("x264enc", Ui.Ask("encoder:current").GetProperty("encoder").GetString());
        Assert.True(await tv.ReachesAsync("streaming"));
        Assert.True(Ui.Speaker.IsSpeakerMuted());

        Assert.True(Ui.Ask("stream:stop").GetProperty("ok").GetBoolean());
        Assert.False(Ui.Speaker.IsSpeakerMuted());
        Ui.Event("stream:stopped");
        Assert.True(await tv.ReachesAsync("idle", 5));
    }

    [Fact]
    public async Task APinLockedReceiverAsksForThePinAndFlagsAWrongOne()
    {
        await using var tv = await ScannedReceiverAsync("--ip", "127.0.0.23", "--name", "TV", "--id", "tv-23", "--pin", "1234");

        Ui.Ask("stream:start", new { deviceId = "tv-23" });
        Assert.False(Ui.Event("stream:pinRequired").GetProperty("wrongPin").GetBoolean());
        Ui.Ask("stream:start", new { deviceId = "tv-23", pin = "9999" });
        Assert.True(Ui.Event("stream:pinRequired").GetProperty("wrongPin").GetBoolean());
        Assert.Equal("idle", tv.State);
    }

    [Fact]
    public async Task AReceiverCastToByAnotherSenderIsBusy()
    {
        await using var tv = await ScannedReceiverAsync("--ip", "127.0.0.24", "--name", "TV", "--id", "tv-24");
        using var other = new HttpClient();
        (await other.PostAsJsonAsync("http://127.0.0.24:8080/start", new { pin = (string?)null, audio = false })).EnsureSuccessStatusCode();

        Ui.Ask("stream:start", new { deviceId = "tv-24" });
        Assert.Equal("Another sender is already casting to this device", Ui.Event("stream:error").GetProperty("message").GetString());
    }

    [Fact]
    public async Task AReceiverThatGoesAwayMidCastEndsTheCastAsConnectionLost()
    {
        // This is not await using, because the test disposes the receiver mid-cast. DisposeAsync
        // kills the listener and shuts the control API, and the 30 s wait gives the sender time to
        // notice that the connection is gone.
        var tv = await ScannedReceiverAsync("--ip", "127.0.0.25", "--name", "TV", "--id", "tv-25");
        Ui.Ask("stream:start", new { deviceId = "tv-25" });
        Assert.True(await tv.ReachesAsync("streaming"));

        await tv.DisposeAsync();
        Assert.Contains("lost the connection", Ui.Event("stream:error", seconds: 30).GetProperty("message").GetString());
        Assert.Equal("connection_lost", Ui.Event("stream:stopped").GetProperty("reason").GetString());
        Assert.False(Ui.Speaker.IsSpeakerMuted());
    }

    /// <summary>The stand-in media backend with a capture source of the test's choosing.</summary>
    private sealed class Capture(Func<int, int, int, string> source) : IMediaBackend
    {
        /// <summary>
        /// The StandInMedia instance is kept only to reuse the gst tool paths it found on PATH and
        /// its probe source.
        /// </summary>
        private readonly StandInMedia _media = new();
        public string? GstLaunchPath => _media.GstLaunchPath;
        public string? GstInspectPath => _media.GstInspectPath;
        /// <summary>
        /// The empty hardware encoder and probe-element lists leave only the software encoder to
        /// pick.
        /// </summary>
        public IReadOnlyList<string> HardwareEncoders => [];
        public IReadOnlyList<string> HardwareEncodersH265 => [];
        public string HardwareProbeSource => _media.HardwareProbeSource;
        public IReadOnlyList<string> HardwareProbeElements => [];
        public string CaptureSource(ScreenInfo screen, int width, int height, int fps, bool hardware) =>
            source(width, height, fps);
        public INativeVideo StartNativeVideo(ScreenInfo s, int w, int h, int fps, int kbps) => throw new NotSupportedException();
        public bool TieToAppLifetime(Process child) => false;
    }

    [Fact]
    public async Task ACaptureThatFailsEndsTheCastAsCaptureStopped()
    {
        await using var tv = await Receivers.StartAsync("--ip", "127.0.0.26", "--name", "TV");
        // A capture that fails, as a screen capture does when its monitor goes away.
        var streaming = new StreamingService(new FileLoggerService(), new Capture((width, height, fps) =>
            $"filesrc location=/no/such/screen ! rawvideoparse width={width} height={height} format=i420 framerate={fps}/1"), new StandInAudio());
        // TrySetResult, unlike SetResult, does not throw if the event fires more than once.
        var ended = new TaskCompletionSource<CastEndReason>();
        streaming.PipelineDiedUnexpectedly += reason => ended.TrySetResult(reason);

        await streaming.StartAsync(new ReceiverDevice("TV", "127.0.0.26", 5000, false, null, null),
            new ScreenInfo("Screen", 0, 0, 640, 360), null);
        // filesrc cannot open a path that does not exist, so the pipeline dies, and the cast must
        // end reporting CaptureStopped within 20 s.
        Assert.Equal(CastEndReason.CaptureStopped, await ended.Task.WaitAsync(TimeSpan.FromSeconds(20)));
        Assert.False(streaming.IsStreaming);
    }

    [Fact]
    public async Task TheSoftwareCaptureScalesTheMonitorToTheCastSize()
    {
        // The Replace text must match CaptureSources.D3D11's output for handle 1 with hardware
        // false exactly. If that output changes, nothing is replaced and the d3d11 source stays in
        // the pipeline.
        await using var tv = await Receivers.StartAsync("--ip", "127.0.0.27", "--name", "TV");
        // This machine has no d3d11 capture: an 800x600 test pattern stands for the monitor.
        var streaming = new StreamingService(new FileLoggerService(), new Capture((width, height, fps) =>
            CaptureSources.D3D11(1, width, height, fps, hardware: false).Replace(
                "d3d11screencapturesrc monitor-handle=1 show-cursor=true ! d3d11download",
                "videotestsrc is-live=true ! video/x-raw,width=800,height=600")), new StandInAudio());

        // The 800x600 pattern differs from this 640x360 screen, so streaming can only be reached
        // if the software branch scales the frames to the cast size.
        await streaming.StartAsync(new ReceiverDevice("TV", "127.0.0.27", 5000, false, null, null),
            new ScreenInfo("Screen", 0, 0, 640, 360), null);
        Assert.True(await tv.ReachesAsync("streaming"));
        Assert.True(streaming.IsStreaming);
        // Nothing else stops this pipeline, so the gst process is killed here before await using
        // disposes the receiver.
        streaming.KillLocalProcess();
    }
}
