namespace Sender.Desktop;

/// <summary>Builds the d3d11 capture-source fragments the sender pipelines start with.</summary>
public static class CaptureSources
{
    /// <summary>
    /// With num-buffers=3 this pipeline stops on its own after three frames. It exercises
    /// d3d11convert to NV12 at 1280x720, 60 fps.
    /// </summary>
    public const string D3D11Probe =
        "d3d11testsrc num-buffers=3 ! d3d11convert ! video/x-raw(memory:D3D11Memory),format=NV12,width=1280,height=720,framerate=60/1";

    /// <summary>
    /// Captures by monitor handle. The hardware path keeps NV12 frames in D3D11 memory;
    /// the software path downloads them, converts and scales them to a plain I420 frame.
    /// </summary>
    public static string D3D11(ulong monitorHandle, int width, int height, int fps, bool hardware)
    {
        // Software path: frames leave GPU memory through d3d11download before videoconvert, so its
        // caps carry no D3D11Memory feature; videoscale brings the monitor's own size to the asked one.
        if (!hardware)
            return string.Join(" ",
                $"d3d11screencapturesrc monitor-handle={monitorHandle} show-cursor=true",
                "! d3d11download",
                "! videoconvert",
                "! videoscale",
                $"! video/x-raw,format=I420,width={width},height={height},framerate={fps}/1");

        // Hardware path: frames never leave D3D11 memory, so the encoder that follows must accept
        // D3D11Memory NV12.
        return string.Join(" ",
            $"d3d11screencapturesrc monitor-handle={monitorHandle} show-cursor=true",
            "! d3d11convert",
            $"! video/x-raw(memory:D3D11Memory),format=NV12,width={width},height={height},framerate={fps}/1");
    }
}
