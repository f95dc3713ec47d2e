namespace Sender.Desktop;

/// A running native video capture + encode process: the gst pipeline source element and the handle
/// that owns it. Windows implements this over gst-launch.exe (d3d11screencapturesrc); macOS implements the
/// same contract over an AVAssetReader + AVAssetWriter process (which AVFoundation requires for anything
/// beyond raw capture).
public interface INativeVideo
{
    /// <summary>
    /// Identifies the running capture for logs and for Died.
    /// </summary>
    string Name { get; }
    /// <summary>
    /// The pipeline source element this process feeds, as described on the interface.
    /// </summary>
    string GstSource { get; }
    /// <summary>
    /// Lets callers tell a process that has already exited from one still running, without waiting
    /// for Died.
    /// </summary>
    bool HasExited { get; }

    /// Fires when the native capture process exits UNCLEANLY (nonzero or signal-killed) — Sender
    /// restarts it FOREVER rather than falling back to the ~5fps gdiscreencapturesrc MJPEG path
    /// (no delivered frame ⇒ no fallback, so the worker being gone entirely is no longer an edge
    /// ScreenCast has to handle).
    event Action<string>? Died;

    /// <summary>
    /// Ends the capture process.
    /// </summary>
    void Stop();
}
