namespace Sender.Desktop;

/// <summary>
/// Everything that differs per operating system, held in one value owned by the host.
/// A host constructs a single <c>Platform</c>. The views read it instead of reaching
/// for a concrete platform type.
/// </summary>
/// <param name="Screens">Video sources: the screens the device can see.</param>
/// <param name="Wifi">Wi-Fi control, used by the prepare-device flow.</param>
/// <param name="Audio">System audio capture and playback.</param>
/// <param name="Media">Optional heavier upgrades for video and audio. Null unless the host found one.</param>
/// <param name="CanSelfUpdate">
/// Whether this host's OS supports the desktop in-app updater. Null when the host gives no answer.
/// </param>
public sealed record Platform(
    IScreenSource Screens,
    IWifi Wifi,
    ISystemAudio Audio,
    IMediaBackend? Media,
    Func<bool>? CanSelfUpdate = null);
