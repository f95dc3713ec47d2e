namespace Sender.Desktop;

/// <summary>The device a setup is confirmed for, and the networks involved in reaching it.</summary>
public record SetupTarget(string DeviceIp, int DevicePort, string? HardwareId, string? HotspotSsid,
    string? PreviousSsid, string? WifiSsid, ResolvedCredentials? Credentials);
