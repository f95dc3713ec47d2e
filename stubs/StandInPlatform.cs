// Stand-ins for the platform pieces the desktop shell hands in (screens, Wi-Fi, system sound and
// the GStreamer backend). They run on any machine with GStreamer: a test pattern instead of a
// screen, a tone instead of the system sound, and a Wi-Fi whose networks come from a setting.
using System.Diagnostics;
using Sender.Desktop;

namespace Sender.Desktop.Stubs;

/// <summary>Two screens; previews are a real JPEG frame of the test pattern.</summary>
public sealed class StandInScreens(StandInMedia media) : IScreenSource
{
    public List<ScreenInfo> GetScreens() =>
    [
        new("Stand-in Screen 1", 0, 0, 1280, 720, Index: 0, MonitorHandle: 1, Primary: true),
        new("Stand-in Screen 2", 1280, 0, 1024, 768, Index: 1, MonitorHandle: 2),
    ];

    public string? CapturePreview(ScreenInfo screen, int thumbWidth = 480)
    {
        if (media.GstLaunchPath is null) return null;
        string file = Path.Combine(Path.GetTempPath(), $"preview-{Guid.NewGuid():N}.jpg");
        int height = thumbWidth * screen.Height / screen.Width / 2 * 2;
        try
        {
            using var p = Process.Start(media.GstLaunchPath,
                $"-q videotestsrc num-buffers=1 ! video/x-raw,width={thumbWidth},height={height} ! jpegenc ! filesink location={file}");
            p.WaitForExit(10_000);
            return File.Exists(file) ? "data:image/jpeg;base64," + Convert.ToBase64String(File.ReadAllBytes(file)) : null;
        }
        finally { File.Delete(file); }
    }
}

/// <summary>
/// Wi-Fi over a fixed list of visible networks. Joining only changes which one is current.
/// </summary>
public sealed class StandInWifi(List<WifiNetwork> networks, string? current) : IWifi
{
    public string? GetCurrentSsid() => current;

    public List<string> FindSetupHotspots() =>
        networks.Select(n => n.Ssid).Where(s => s.StartsWith(WifiExtensions.SetupSsidPrefix)).ToList();

    public List<WifiNetwork> GetVisibleNetworks() => networks;

    /// <summary>The message is the SSID left behind, which the caller rejoins afterwards.</summary>
    public (bool Success, string Message) ConnectToNetwork(string ssid)
    {
        if (!networks.Any(n => n.Ssid == ssid)) return (false, $"{ssid} is not in range");
        var left = current;
        current = ssid;
        return (true, left!);
    }

    public bool ReconnectToNetwork(string ssid)
    {
        current = ssid;
        return true;
    }

    public bool Disconnect()
    {
        current = null;
        return true;
    }
}

/// <summary>A 440 Hz tone as float32, 48000 Hz stereo, in 10 ms buffers while started.</summary>
public sealed class StandInAudio : ISystemAudio
{
    private bool _muted;

    public bool IsSupported => true;
    public int SampleRate => 48000;
    public int Channels => 2;
    public bool IsSpeakerMuted() => _muted;

    /// <summary>Printed, as the console host prints what a window would do.</summary>
    public void SetSpeakerMuted(bool muted)
    {
        _muted = muted;
        Console.Error.WriteLine(muted ? "[speaker] muted" : "[speaker] unmuted");
    }

    public IAudioCapture? Start(Action<byte[], int>? onPcm)
    {
        var capture = new Tone();
        _ = Task.Run(async () =>
        {
            int frames = SampleRate / 100;
            var buffer = new byte[frames * Channels * 4];
            long n = 0;
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(10));
            while (!capture.Stopped && await timer.WaitForNextTickAsync())
            {
                for (int f = 0; f < frames; f++, n++)
                {
                    float v = 0.2f * MathF.Sin(2 * MathF.PI * 440 * n / SampleRate);
                    for (int c = 0; c < Channels; c++) BitConverter.TryWriteBytes(buffer.AsSpan((f * Channels + c) * 4), v);
                }
                if (!capture.Stopped) onPcm?.Invoke(buffer, buffer.Length);
            }
        });
        return capture;
    }

    private sealed class Tone : IAudioCapture
    {
        public volatile bool Stopped;
        public void Stop() => Stopped = true;
    }
}

/// <summary>
/// The gst tools found on PATH. The one hardware encoder named is a Windows one that this machine
/// lacks, so probing falls back to x264; the capture is a live test pattern.
/// </summary>
public sealed class StandInMedia : IMediaBackend
{
    public string? GstLaunchPath { get; } = FindOnPath("gst-launch-1.0");
    public string? GstInspectPath { get; } = FindOnPath("gst-inspect-1.0");
    public IReadOnlyList<string> HardwareEncoders { get; } = ["mfh264enc"];
    public IReadOnlyList<string> HardwareEncodersH265 { get; } = ["mfh265enc"];
    public string HardwareProbeSource => "videotestsrc num-buffers=3 ! video/x-raw,format=NV12,width=1280,height=720,framerate=60/1";
    public IReadOnlyList<string> HardwareProbeElements { get; } = ["videotestsrc"];

    /// <summary>The software branch of CaptureSources.D3D11, with a test pattern for the screen.</summary>
    public string CaptureSource(ScreenInfo screen, int width, int height, int fps, bool hardware) =>
        string.Join(" ",
            "videotestsrc is-live=true pattern=ball",
            "! videoconvert",
            "! videoscale",
            $"! video/x-raw,format=I420,width={width},height={height},framerate={fps}/1");

    public INativeVideo StartNativeVideo(ScreenInfo screen, int width, int height, int fps, int bitrateKbps) =>
        throw new NotSupportedException("No native video path on this platform.");

    public bool TieToAppLifetime(Process child) => false;

    private static string? FindOnPath(string exe) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Select(dir => Path.Combine(dir, exe)).FirstOrDefault(File.Exists);
}
