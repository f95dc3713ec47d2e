namespace Sender.Desktop;

/// <summary>
/// Platform display enumeration and thumbnails for the screen picker.
/// </summary>
public interface IScreenSource
{
    /// <summary>Enumerate attached displays (best-effort; not every enumeration sorts/numbers monitors).</summary>
    List<ScreenInfo> GetScreens();

    /// <summary>Capture a small thumbnail of a screen and return it as a data: URL (JPEG),
    /// or null if capture isn't available / failed. A stub returns null.</summary>
    string? CapturePreview(ScreenInfo screen, int thumbWidth = 480);
}
