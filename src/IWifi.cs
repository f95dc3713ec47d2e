namespace Sender.Desktop;

/// <summary>
/// Wi-Fi control for the prepare-device flow.
/// </summary>
public interface IWifi
{
    /// <summary>
    /// Returns null when the host is not on any Wi-Fi network; IsOnSetupNetwork treats that as not
    /// being on a setup network.
    /// </summary>
    string? GetCurrentSsid();
    List<string> FindSetupHotspots();
    List<WifiNetwork> GetVisibleNetworks();
    (bool Success, string Message) ConnectToNetwork(string ssid);
    /// <summary>Put the host back on the network it was using before joining a hotspot.</summary>
    bool ReconnectToNetwork(string ssid);
    /// <summary>Leave a network just joined without a prior one to return to.</summary>
    bool Disconnect();

    /// <summary>
    /// True when the wireless scan stays blocked after the automatic recovery and only
    /// an administrator can restore it. False by default.
    /// </summary>
    bool SetupScanBlocked => false;

    /// <summary>
    /// Opens the settings pages for restoring wireless-scan access. Does nothing by default.
    /// </summary>
    void OpenSetupScanSettings()
    {
    }
}

/// <summary>
/// Shared helpers built only on IWifi members, so every platform leaves a setup hotspot the same
/// way.
/// </summary>
public static class WifiExtensions
{
    /// <summary>
    /// The prefix shared by every SolvoVo device's own setup Wi-Fi network.
    /// </summary>
    public const string SetupSsidPrefix = "SolvoVo-Setup-";

    /// <summary>Whether the prepare-device flow has the host on a device's network.</summary>
    public static bool IsOnSetupNetwork(this IWifi wifi)
    {
        var ssid = wifi.GetCurrentSsid();
        // A null SSID makes the comparison null rather than true, so being disconnected counts as
        // off the setup network.
        return ssid?.StartsWith(SetupSsidPrefix) == true;
    }

    /// <summary>
    /// Leaves the setup hotspot: returns to the previous network when there was one,
    /// otherwise disconnects.
    /// </summary>
    public static void LeaveSetupHotspot(this IWifi wifi, bool joinedHotspot, string? previousSsid)
    {
        // HotspotLeave picks which callback runs. Only the method groups are passed here; nothing
        // on the Wi-Fi is called directly.
        HotspotLeave.Apply(joinedHotspot, previousSsid,
            wifi.ReconnectToNetwork, wifi.Disconnect);
    }
}
