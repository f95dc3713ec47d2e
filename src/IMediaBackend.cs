using System.Diagnostics;

namespace Sender.Desktop;

public interface IMediaBackend
{
    /// Absolute path to GStreamer's gst-launch-1.0.exe (the process-runner), or null if unavailable.
    string? GstLaunchPath { get; }

    /// Absolute path to gst-inspect-1.0.exe (codec probing), or null if unavailable.
    string? GstInspectPath { get; }

    /// H264 hardware encoder element names available in this build (AMD VAAPI, Intel QSV, Nvidia NVENC,
    /// or the macOS VideoToolbox encoder). Empty means we'll fall back to x264 software encoding.
    IReadOnlyList<string> HardwareEncoders { get; }

    /// H265 hardware encoder element names (vah265enc / qsvh265enc / nvh265enc / vtenc_h265) — half the
    /// bitrate of x264 at equal quality. Empty mirrors HardwareEncoders being empty (no HW codec at all);
    /// the codec itself is probed at choosing time (ChooseForGstVideo needs an actual result, not this).
    IReadOnlyList<string> HardwareEncodersH265 { get; }

    /// The pipeline source element used to capture a specific screen region. On Windows this is
    /// d3d11screencapturesrc (hardware-accelerated screen capture); on macOS it's avfvideosrc (AVFoundation).
    string CaptureSource(ScreenInfo screen, int width, int height, int fps, bool hardware);

    /// Launch the native video path for a screen (Windows only). Returns a handle whose Dispose kills
    /// the capture process — callers should wrap it in a LaunchHandle and Dispose it on switch/stop.
    INativeVideo StartNativeVideo(ScreenInfo screen, int width, int height, int fps, int bitrateKbps);

    /// A representative pipeline whose ONLY purpose is to exercise the hardware encoder (no capture)
    /// — used by HardwareProbe to detect runtime-unavailable codecs the registry can't see
    /// (proprietary Nvidia codecs on Windows).
    string HardwareProbeSource { get; }

    /// Elements HardwareProbe runs `gst-inspect-1.0 --exists` against. These differ by platform in
    /// exactly one way: Windows also probes the iGPU elements because their DLLs can be missing at
    /// runtime even when registry-enumerable; macOS has no Quick Sync and names only vaapi/nv/va.
    IReadOnlyList<string> HardwareProbeElements { get; }

    /// A transmitter process is bound to one screen and its capture can die mid-stream (monitor
    /// removed/blanked). Tie its lifetime to ours so a crashed sender can't orphan zombie gst plugins.
    /// Best-effort and must never throw — returns whether the tie took (Windows: assign the child to a
    /// kill-on-close Job object; macOS has no per-process launch-time mechanism, so this is a no-op there).
    bool TieToAppLifetime(Process child);
}
