namespace Sender.Desktop;

/// <summary>
/// User-facing wording for setup failures. Shared between the window and the windowless run so the
/// two surfaces cannot word the same failure differently.
/// </summary>
public static class SetupErrorMessages
{
    public const string Unconfirmed = "Couldn't reach Seldenor Cast from this computer. Check the device list in the portal.";
    public const string DidNotFinish = "The device didn't finish setting up. Make sure it's powered on and try again.";

    /// <summary>
    /// Unknown codes are shown raw after a prefix, so new device codes still reach the user.
    /// </summary>
    public static string For(string code, string? wifiSsid = null) => code switch
    {
        SetupErrors.InvalidCode => "That connection code was invalid or expired. Generate a fresh one and try again.",
        SetupErrors.WifiFailed => "The device couldn't join the network. Double-check the WiFi name and password.",
        SetupErrors.PortalUnreachable => Blocked(wifiSsid),
        _ => "Setup failed: " + code
    };

    /// <summary>
    /// An empty SSID is treated like a missing one and the network name is left out.
    /// </summary>
    public static string Blocked(string? wifiSsid) => !string.IsNullOrEmpty(wifiSsid)
        ? $"Connected to {wifiSsid}, but Seldenor Cast is blocked on this network."
        : "Connected, but Seldenor Cast is blocked on this network.";
}
