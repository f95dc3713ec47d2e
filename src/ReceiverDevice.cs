namespace Sender.Desktop;

/// <summary>
/// A receiver found on the network, or a setup hotspot that leads to one. Port is the stream
/// port (5000) for a receiver and the setup portal's port (8080) for one in setup mode.
/// </summary>
public record ReceiverDevice(
    string Name,
    string IP,
    int Port,
    bool IsSetup,
    string? DeviceIdSuffix,
    string? HotspotSsid,
    bool NeedsHotspotConnection = false,
    bool PinRequired = false);
