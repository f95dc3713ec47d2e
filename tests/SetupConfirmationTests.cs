/*
 * Checks SetupConfirmation, which turns timed observations of portal registration, device errors
 * and device whereabouts into a ConfirmVerdict. Each rule gets a 3 s interval, a 3 min deadline
 * and whether a key is held.
 */
namespace Sender.Desktop.Tests;

/// <summary>The confirmation rule's verdicts, which setup's answers rest on.</summary>
public class SetupConfirmationTests
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(3), Deadline = TimeSpan.FromMinutes(3);

    /// <summary>
    /// The deadline observed without whereabouts must ask the device; the repeat with its answer
    /// gives the final verdict.
    /// </summary>
    private static ConfirmVerdict AtDeadline(bool hasKey, bool? registered, DeviceWhereabouts device)
    {
        var rule = new SetupConfirmation(Interval, Deadline, hasKey);
        Assert.Equal(ConfirmVerdict.AskDevice, rule.Observe(new(Deadline, registered)).Verdict);
        return rule.Observe(new(Deadline, registered, Device: device)).Verdict;
    }

    [Fact]
    public void BeforeTheDeadlineTheRegistrationOrADeviceErrorDecides()
    {
        var rule = new SetupConfirmation(Interval, Deadline, hasKey: true);
        // At 1 s and 4 s the rule waits; at 3 s, one interval, it asks the device.
        Assert.Equal(ConfirmVerdict.Pending, rule.Observe(new(TimeSpan.FromSeconds(1))).Verdict);
        Assert.Equal(ConfirmVerdict.AskDevice, rule.Observe(new(TimeSpan.FromSeconds(3))).Verdict);
        Assert.Equal(ConfirmVerdict.Pending, rule.Observe(new(TimeSpan.FromSeconds(4))).Verdict);
        var failed = rule.Observe(new(TimeSpan.FromSeconds(5), DeviceError: SetupErrors.InvalidCode));
        Assert.Equal((ConfirmVerdict.Failed, SetupErrors.InvalidCode), (failed.Verdict, failed.Error));
        // A true registration decides Connected even past the deadline and despite a device error.
        Assert.Equal(ConfirmVerdict.Connected, rule.Observe(new(Deadline * 2, PortalRegistered: true, DeviceError: "x")).Verdict);
    }

    [Fact]
    public void AtTheDeadlineTheDevicesWhereaboutsAndThePortalDecide()
    {
        // Out of setup, a false registration blocks; an unknown one is Unconfirmed with a key,
        // Connected without.
        Assert.Equal(ConfirmVerdict.Blocked, AtDeadline(hasKey: true, registered: false, DeviceWhereabouts.LeftSetup));
        Assert.Equal(ConfirmVerdict.Unconfirmed, AtDeadline(hasKey: true, registered: null, DeviceWhereabouts.LeftSetup));
        Assert.Equal(ConfirmVerdict.Connected, AtDeadline(hasKey: false, registered: null, DeviceWhereabouts.LeftSetup));
        Assert.Equal(ConfirmVerdict.DidNotFinish, AtDeadline(hasKey: true, registered: false, DeviceWhereabouts.InSetup));
        Assert.Equal(ConfirmVerdict.DidNotFinish, AtDeadline(hasKey: false, registered: null, DeviceWhereabouts.NoAnswer));
    }
}
