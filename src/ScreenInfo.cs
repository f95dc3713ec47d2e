/*
 * Describes one screen; Resolution gives "1920x1080" for Width 1920, Height 1080.
 */
namespace Sender.Desktop;

public record ScreenInfo(
    string Name,
    int X,
    int Y,
    int Width,
    int Height,
    int Index = 0,
    ulong MonitorHandle = 0,
    bool Primary = false)
{
    public string Resolution => $"{Width}x{Height}";
}
