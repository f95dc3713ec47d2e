using System;

namespace Sender.Desktop;

/// <summary>
/// Leaving a receiver's hotspot when a cast ends. Pure decision, dependencies
/// in as arguments. A machine put on the hotspot to reach the receiver rejoins
/// its previous network, or disconnects when it had none.
/// </summary>
public static class HotspotLeave
{
    /// <summary>
    /// Stay when the hotspot was not joined here; otherwise rejoin the previous network, or
    /// disconnect when there was none.
    /// </summary>
    public static HotspotLeaveAction Decide(bool joinedHotspot, string? previousSsid)
    {
        if (!joinedHotspot) return HotspotLeaveAction.Stay;
        return previousSsid is null ? HotspotLeaveAction.Disconnect : HotspotLeaveAction.Rejoin;
    }

    public static void Apply(bool joinedHotspot, string? previousSsid, Func<string, bool> rejoin, Func<bool> disconnect)
    {
        switch (Decide(joinedHotspot, previousSsid))
        {
            case HotspotLeaveAction.Rejoin:
                // A failed rejoin falls back to disconnecting, so the machine is not left on the
                // receiver's hotspot.
                if (!rejoin(previousSsid!)) disconnect();
                break;
            case HotspotLeaveAction.Disconnect:
                disconnect();
                break;
        }
    }
}
