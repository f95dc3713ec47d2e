using System;

namespace Sender.Desktop;

/// <summary>What setup can be seen to have established, from its own signals.</summary>
public record SetupObservation(TimeSpan Elapsed, bool? PortalRegistered = null,
    string? DeviceError = null, DeviceWhereabouts Device = DeviceWhereabouts.NotAsked);

/// <summary>What setup concludes from an observation.</summary>
public record ConfirmDecision(ConfirmVerdict Verdict, string? Error = null);

/// <summary>
/// The rule for whether setup worked, as a function of what is observed.
///
/// A device that finishes and then loses power before anyone checks is a success the portal knows
/// about, so the portal is asked first and the device is only asked for the reason when it doesn't
/// hold a registration. At the deadline a current answer is still worth asking for, because a device
/// that returned home mid-window would otherwise be reported as failed; but only once.
///
/// Kept free of IO and of any surface, so each path through that is testable.
/// </summary>
public class SetupConfirmation
{
    private readonly TimeSpan _deviceCheckInterval;
    private readonly TimeSpan _deadline;
    private readonly bool _hasKey;

    public SetupConfirmation(TimeSpan deviceCheckInterval, TimeSpan deadline, bool hasKey)
    {
        _deviceCheckInterval = deviceCheckInterval;
        _deadline = deadline;
        _hasKey = hasKey;
        // The first device question comes a full interval in, not immediately.
        _nextDeviceCheck = _deviceCheckInterval;
    }

    private TimeSpan _nextDeviceCheck;
    private bool _finalCheckDone;

    public ConfirmDecision Observe(SetupObservation o)
    {
        // A portal registration beats everything, including a device error or a passed deadline.
        if (o.PortalRegistered == true) return new ConfirmDecision(ConfirmVerdict.Connected);
        // Any reported device error ends setup at once, even before the deadline.
        if (!string.IsNullOrEmpty(o.DeviceError)) return new ConfirmDecision(ConfirmVerdict.Failed, o.DeviceError);
        if (o.Elapsed >= _deadline)
        {
            // Ask the device once more for a current answer; after that the verdict is final.
            if (!_finalCheckDone)
            {
                // This flag makes the extra device question at the deadline happen only once per
                // instance.
                _finalCheckDone = true;
                return new ConfirmDecision(ConfirmVerdict.AskDevice);
            }
            // It left setup but the portal holds no registration. A portal that answered "no" means
            // the device couldn't reach it; a portal this computer couldn't ask leaves it unconfirmed.
            // Without a key there is nothing to ask, so leaving setup counts as success.
            if (o.Device == DeviceWhereabouts.LeftSetup)
                return new ConfirmDecision(!_hasKey ? ConfirmVerdict.Connected
                    : o.PortalRegistered == false ? ConfirmVerdict.Blocked : ConfirmVerdict.Unconfirmed);
            // Still in setup, no answer, or never asked at the deadline all count as not finished.
            return new ConfirmDecision(ConfirmVerdict.DidNotFinish);
        }
        if (o.Elapsed >= _nextDeviceCheck)
        {
            // The next check is measured from when this one was due to be answered, so a slow loop
            // never asks twice in a row.
            _nextDeviceCheck = o.Elapsed + _deviceCheckInterval;
            return new ConfirmDecision(ConfirmVerdict.AskDevice);
        }
        // Nothing conclusive yet; the caller waits and observes again.
        return new ConfirmDecision(ConfirmVerdict.Pending);
    }

    /// <summary>
    /// What to say while the device is registering at home. Names the network it is joining when
    /// that is known.
    /// </summary>
    public static string WaitingMessage(string? wifiSsid) => !string.IsNullOrEmpty(wifiSsid)
        ? $"The device is joining {wifiSsid} and registering with Seldenor Cast. This can take up to 2 minutes."
        : "The device is registering with Seldenor Cast. This can take up to 2 minutes.";
}
