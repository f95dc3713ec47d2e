using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Sender.Desktop;

/// <summary>
/// Where a setup goes to be confirmed, by which network.
///
/// Shared by the setup dialog and the windowless path, which need the same decisions.
///
/// Asking the portal needs nothing on the wire the device doesn't already drive, which is the point
/// over polling the device while sitting on its hotspot.
/// </summary>
public class SetupConfirmationService
{
    // The bar is "is this working", not a benchmark: confirming is a convenience beside casting, so
    // there is no need to spend network on asking more often than every few seconds.
    private static readonly TimeSpan Deadline = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);
    // From the hotspot the check takes this computer off its own Wi-Fi, so the device is asked only
    // now and then, giving it a real chance to say what went wrong.
    private static readonly TimeSpan HotspotCheckInterval = TimeSpan.FromSeconds(30);

    private readonly FileLoggerService _logger;
    private readonly IWifi _wifi;
    private readonly PortalConnectService _portal;

    public SetupConfirmationService(FileLoggerService logger, IWifi wifi, PortalConnectService portal)
    {
        _logger = logger;
        _wifi = wifi;
        _portal = portal;
    }

    /// <summary>
    /// <paramref name="progress"/> tells the surface when the check leaves to ask the device and when
    /// it is back waiting, so each surface keeps its own wording without this class growing one.
    /// </summary>
    public async Task<SetupResult> ConfirmAsync(SetupTarget target, Action<string, string> progress)
    {
        // A hotspot name means the device is still only reachable over its own setup network.
        var viaHotspot = target.HotspotSsid is not null;
        // Without both credentials and a hardware id the portal cannot be asked, so registered
        // stays null.
        var hasKey = target.Credentials is not null && target.HardwareId is not null;

        var confirmation = new SetupConfirmation(
            viaHotspot ? HotspotCheckInterval : PollInterval, Deadline, hasKey);
        var elapsed = Stopwatch.StartNew();
        string? deviceError = null;
        DeviceWhereabouts device = DeviceWhereabouts.NotAsked;
        bool justHopped = false;
        bool reusePortalAnswer = false;
        bool? registered = null;

        while (true)
        {
            // After asking the device from home, the last portal answer still stands and is not
            // asked for again before the next observation.
            if (!reusePortalAnswer)
                registered = hasKey ? await AskPortalAsync(target, justHopped) : null;
            justHopped = false;
            reusePortalAnswer = false;

            var decision = confirmation.Observe(new SetupObservation(
                elapsed.Elapsed, registered, deviceError, device));
            var secs = elapsed.Elapsed.TotalSeconds;

            switch (decision.Verdict)
            {
                case ConfirmVerdict.Connected:
                    _logger.Info("Setup", $"Setup confirmed after {secs:F0}s (portal: {registered})");
                    return new SetupResult(true, "Device registered successfully.");
                case ConfirmVerdict.Failed:
                    _logger.Warn("Setup", $"Device reported setup error after {secs:F0}s: {decision.Error}");
                    return new SetupResult(false,
                        SetupErrorMessages.For(decision.Error!, target.WifiSsid), decision.Error);
                case ConfirmVerdict.Blocked:
                    _logger.Warn("Setup", "Device joined the network but never checked in with the portal");
                    return new SetupResult(false, SetupErrorMessages.Blocked(target.WifiSsid),
                        SetupErrors.PortalUnreachable);
                case ConfirmVerdict.Unconfirmed:
                    _logger.Warn("Setup", "Device left setup but this computer couldn't reach the portal to confirm");
                    return new SetupResult(false, SetupErrorMessages.Unconfirmed);
                case ConfirmVerdict.DidNotFinish:
                    _logger.Warn("Setup", $"Device still not set up at the deadline ({device})");
                    return new SetupResult(false, SetupErrorMessages.DidNotFinish);
                case ConfirmVerdict.AskDevice:
                    // Say the device is being checked, then that waiting has resumed.
                    if (viaHotspot) progress("checking", "Checking on the device…");
                    (device, deviceError) = await AskDeviceAsync(target, viaHotspot);
                    if (viaHotspot) progress("waiting", SetupConfirmation.WaitingMessage(target.WifiSsid));
                    // After a hop back from the hotspot the portal gets extra tries while this
                    // computer settles on its own network; from home the last portal answer is reused.
                    justHopped = viaHotspot;
                    // Reusing the answer skips a portal round trip so the device's fresh answer is
                    // observed straight away.
                    reusePortalAnswer = !viaHotspot;
                    continue;
            }

            // Only reached for Pending; AskDevice loops at once so its answer is observed without
            // delay.
            await Task.Delay(PollInterval);
        }
    }

    /// <summary>
    /// Asks the portal whether the device holds a registration. Right after a hop back from the
    /// hotspot the network may still be settling, so an unanswered question is retried a few times.
    /// </summary>
    private async Task<bool?> AskPortalAsync(SetupTarget target, bool justHopped)
    {
        // Eight tries two seconds apart give about 14 seconds for the network to settle after a
        // hop.
        int attempts = justHopped ? 8 : 1;
        for (int attempt = 0; attempt < attempts; attempt++)
        {
            var status = await _portal.IsRegisteredAsync(target.HardwareId!, target.Credentials!.ApiKey);
            // A definite yes or no returns at once; null is retried until the last attempt, whose
            // null is returned.
            if (status is not null || attempt == attempts - 1) return status;
            await Task.Delay(TimeSpan.FromSeconds(2));
        }
        return null;
    }

    private async Task<(DeviceWhereabouts Device, string? Error)> AskDeviceAsync(SetupTarget target, bool viaHotspot)
    {
        if (viaHotspot)
        {
            var hotspotState = await ReadStateViaHotspotAsync(target);
            // Not finding or joining the hotspot, or no state from it, is taken as the device
            // having left setup.
            if (hotspotState is null) return (DeviceWhereabouts.LeftSetup, null);
            return (DeviceWhereabouts.InSetup, hotspotState.LastSetupError);
        }

        var state = await DeviceSetupService.ReadStateAsync(target.DeviceIp, target.DevicePort);
        // From home, no answer stays distinct from leaving setup, so the deadline reports
        // did-not-finish.
        if (state is null) return (DeviceWhereabouts.NoAnswer, null);
        return state.State == "setup"
            ? (DeviceWhereabouts.InSetup, state.LastSetupError)
            : (DeviceWhereabouts.LeftSetup, null);
    }

    private async Task<DeviceStateSnapshot?> ReadStateViaHotspotAsync(SetupTarget target)
    {
        DeviceStateSnapshot? state = null;
        bool joined = false;
        try
        {
            (joined, _) = await Task.Run(() => _wifi.ConnectToNetwork(target.HotspotSsid!));
            if (!joined) return null;

            // The hotspot comes up right away; the state route can lag it by a second or two.
            for (int i = 0; i < 4 && state is null; i++)
            {
                await Task.Delay(TimeSpan.FromSeconds(2));
                state = await DeviceSetupService.ReadStateAsync(DeviceSetupService.HotspotIp, DeviceSetupService.HotspotPort);
            }
            _logger.Info("Setup", $"Read via hotspot: state={state?.State}, error={state?.LastSetupError}");
            return state;
        }
        finally
        {
            // Runs even on failure; joined tells it whether there is a hotspot to leave before
            // returning to the previous network.
            await Task.Run(() => _wifi.LeaveSetupHotspot(joined, target.PreviousSsid));
        }
    }
}
