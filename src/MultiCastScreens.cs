using System;
using System.Collections.Generic;
using System.Linq;

namespace Sender.Desktop;

/// <summary>
/// One TV in the casting set, with its own read of what its receiver is doing.
/// </summary>
public sealed class CastScreen
{
    public CastScreen(string ip, int port, string name, bool audioMuted)
    {
        Ip = ip;
        Port = port;
        Name = name;
        AudioMuted = audioMuted;
    }

    public string Ip { get; }
    public int Port { get; }
    public string Name { get; }

    public ScreenCastState State { get; internal set; }
    public ScreenFailure Failure { get; internal set; }
    public bool AudioMuted { get; internal set; }

    /// <summary>The receiver said we started it, so we are the ones who stop it.</summary>
    public bool WeStarted { get; internal set; }

    /// <summary>Rearms since the screen was last healthy; paces the next attempt.</summary>
    internal int Attempts { get; set; }
    /// <summary>
    /// Set on the first trouble and cleared only by streaming or a reset; measures GiveUpAfter from
    /// the start of the trouble, not the latest attempt.
    /// </summary>
    internal TimeSpan? TroubleSince { get; set; }
    internal TimeSpan LastStartAt { get; set; }
    /// <summary>
    /// Null until the receiver first answers; until then silence is measured from LastStartAt.
    /// </summary>
    internal TimeSpan? LastAnsweredAt { get; set; }

    /// <summary>The receiver stopped answering after the screen had failed.</summary>
    internal bool WentSilentAfterFailing { get; set; }
}

/// <summary>
/// The set of receivers the cast is sent to. Each screen keeps its own state, and
/// recovery runs per screen without stopping the rest of the cast.
/// </summary>
public class MultiCastScreens
{
    /// <summary>
    /// How long after a start a screen that is not streaming yet is left alone.
    /// </summary>
    public static readonly TimeSpan StartGrace = TimeSpan.FromSeconds(6);

    /// <summary>
    /// A screen that has been in trouble this long is given up as unreachable.
    /// </summary>
    public static readonly TimeSpan GiveUpAfter = TimeSpan.FromSeconds(60);

    /// <summary>
    /// How long a starting or streaming screen may go without answering before it
    /// counts as not responding.
    /// </summary>
    public static readonly TimeSpan NotRespondingAfter = TimeSpan.FromSeconds(10);

    private static readonly TimeSpan MaxRearmDelay = TimeSpan.FromSeconds(15);

    /// <summary>
    /// How recently this machine must have had a cast at a screen for "busy" to read as its own:
    /// a start request can fail after the receiver has already accepted it, and the retry then finds a
    /// cast that is really ours.
    /// </summary>
    public static readonly TimeSpan OwnSessionWindow = TimeSpan.FromSeconds(30);

    private readonly Dictionary<string, CastScreen> _screens = new();
    /// <summary>
    /// Kept after a screen is removed, so a quick re-add can tell a busy receiver is still running
    /// our earlier cast.
    /// </summary>
    private readonly Dictionary<string, TimeSpan> _ownSessionAt = new();

    public IReadOnlyCollection<CastScreen> Screens => _screens.Values;

    public CastScreen? Find(string ip) => _screens.GetValueOrDefault(ip);

    /// <summary>
    /// Brings the screen into the set. A screen that had failed starts over fresh. A screen
    /// is muted when another screen already has the sound.
    /// </summary>
    public (CastScreen screen, bool started) Add(string ip, int port, string name, TimeSpan now)
    {
        if (_screens.TryGetValue(ip, out var existing))
        {
            if (existing.State != ScreenCastState.Failed) return (existing, false);

            // Measured excluding this screen, so a revived screen takes the sound back when no
            // other screen holds it.
            existing.AudioMuted = SomeoneElseHasSound(existing);
            Reset(existing, now);
            return (existing, true);
        }

        var screen = new CastScreen(ip, port, name, audioMuted: SomeoneElseHasSound(except: null))
        {
            LastStartAt = now,
        };
        _screens[ip] = screen;
        return (screen, true);
    }

    /// <summary>
    /// Takes the screen out of the set. A relay that may still be running is the caller's
    /// to take down.
    /// </summary>
    public CastScreen? Remove(string ip, TimeSpan now)
    {
        if (!_screens.Remove(ip, out var screen)) return null;
        // A screen that ended in failure leaves no own-session mark, not even one from a failed
        // start, so a later busy reply is not taken as ours.
        if (screen.State != ScreenCastState.Failed)
            _ownSessionAt[ip] = now;
        else
            _ownSessionAt.Remove(ip);
        return screen;
    }

    /// <summary>Records the sound choice for this screen only.</summary>
    public void SetAudio(string ip, bool on)
    {
        if (_screens.TryGetValue(ip, out var screen)) screen.AudioMuted = !on;
    }

    /// <summary>
    /// Doubling from 2s by attempt, capped at 15s: attempts 1, 2, 3, 4, 5 give 2, 4, 8, 15, 15
    /// seconds; zero also gives 2s.
    /// </summary>
    public TimeSpan RearmDelay(CastScreen screen) =>
        TimeSpan.FromSeconds(Math.Min(MaxRearmDelay.TotalSeconds, 2 * Math.Pow(2, Math.Max(0, screen.Attempts - 1))));

    public ScreenAction OnStartResult(string ip, StartOutcome outcome, TimeSpan now)
    {
        if (!_screens.TryGetValue(ip, out var screen)) return ScreenAction.None;

        switch (outcome)
        {
            case StartOutcome.Started:
                screen.WeStarted = true;
                screen.Failure = ScreenFailure.None;
                screen.State = ScreenCastState.Starting;
                screen.LastStartAt = now;
                return ScreenAction.StartRelay;

            // The pin lock: retrying would fail forever.
            case StartOutcome.PinRequired:
                return Fail(screen, ScreenFailure.PinRequired);

            // A recent cast of our own at this screen: the busy cast is most likely ours.
            case StartOutcome.Busy when _ownSessionAt.TryGetValue(ip, out var lastOwn)
                && now - lastOwn < OwnSessionWindow:
                return Trouble(screen, now);

            case StartOutcome.Busy:
                return Fail(screen, ScreenFailure.Busy);

            default:
                // A start that failed for another reason may still have been accepted, so the
                // window is marked for the busy retry.
                _ownSessionAt[ip] = now;
                return Trouble(screen, now);
        }
    }

    public ScreenAction OnPoll(string ip, ReceiverCastState receiver, TimeSpan now)
    {
        if (!_screens.TryGetValue(ip, out var screen)) return ScreenAction.None;
        // Silence counts from the last answer, or from the start when none came yet.
        var waitingSince = screen.LastAnsweredAt ?? screen.LastStartAt;

        if (receiver == ReceiverCastState.Unknown)
        {
            // Marks the silence that a later idle answer needs before an unreachable screen is
            // revived.
            if (screen.State == ScreenCastState.Failed) screen.WentSilentAfterFailing = true;

            if (screen.State is ScreenCastState.Starting or ScreenCastState.Streaming
                && now - waitingSince >= NotRespondingAfter)
                screen.State = ScreenCastState.NotResponding;
            return ScreenAction.None;
        }

        // Only a known state counts as an answer; Unknown never refreshes this.
        screen.LastAnsweredAt = now;

        if (screen.State == ScreenCastState.Failed)
        {
            // Only an unreachable screen that went silent and now answers idle is
            // brought back.
            if (screen.Failure != ScreenFailure.Unreachable
                || receiver != ReceiverCastState.Idle
                || !screen.WentSilentAfterFailing)
                return ScreenAction.None;

            Reset(screen, now);
            screen.State = ScreenCastState.Rearming;
            return ScreenAction.Rearm;
        }

        switch (receiver)
        {
            // Answering again while connecting: back to starting.
            case ReceiverCastState.Connecting when screen.State == ScreenCastState.NotResponding:
                screen.State = ScreenCastState.Starting;
                return ScreenAction.None;

            case ReceiverCastState.Connecting:
                return ScreenAction.None;

            case ReceiverCastState.Streaming:
                screen.State = ScreenCastState.Streaming;
                screen.Attempts = 0;
                screen.TroubleSince = null;
                return ScreenAction.None;

            // Ours and dropped: get it going again unless that is already underway or
            // simply not time yet.
            default:
                if (screen.State == ScreenCastState.Rearming) return ScreenAction.None;
                // Right after a start the receiver may still report idle; StartGrace (6s) avoids
                // rearming a start that is still coming up.
                if (now - screen.LastStartAt < StartGrace) return ScreenAction.None;
                return Trouble(screen, now);
        }
    }

    /// <summary>The relay feeding a screen we started exited: it gets restarted.</summary>
    public ScreenAction OnRelayExited(string ip, TimeSpan now)
    {
        if (!_screens.TryGetValue(ip, out var screen) || !screen.WeStarted) return ScreenAction.None;
        if (screen.State is ScreenCastState.Rearming or ScreenCastState.Failed) return ScreenAction.None;

        // A relay that keeps dying gives the screen up once it has been in trouble
        // too long, so that it does not take the whole cast with it.
        screen.TroubleSince ??= now;
        // Relay restarts never raise Attempts, so only the 60s trouble limit ends them.
        if (now - screen.TroubleSince >= GiveUpAfter)
            return Fail(screen, ScreenFailure.Unreachable);

        return ScreenAction.RestartRelay;
    }

    /// <summary>
    /// Failed screens are ignored, so a failed screen holding the sound does not keep others muted.
    /// </summary>
    private bool SomeoneElseHasSound(CastScreen? except) =>
        _screens.Values.Any(s => !ReferenceEquals(s, except) && !s.AudioMuted && s.State != ScreenCastState.Failed);

    /// <summary>
    /// Attempts rises before the give-up check, so the failing attempt is counted too; past 60s of
    /// trouble the screen fails instead of rearming.
    /// </summary>
    private static ScreenAction Trouble(CastScreen screen, TimeSpan now)
    {
        screen.TroubleSince ??= now;
        screen.Attempts++;

        if (now - screen.TroubleSince >= GiveUpAfter)
            return Fail(screen, ScreenFailure.Unreachable);

        screen.State = ScreenCastState.Rearming;
        return ScreenAction.Rearm;
    }

    /// <summary>
    /// Clears failure and pacing state and starts the grace and silence clocks again from now.
    /// </summary>
    private static void Reset(CastScreen screen, TimeSpan now)
    {
        screen.State = ScreenCastState.Starting;
        screen.Failure = ScreenFailure.None;
        screen.Attempts = 0;
        screen.TroubleSince = null;
        screen.WentSilentAfterFailing = false;
        screen.LastStartAt = now;
        screen.LastAnsweredAt = null;
    }

    private static ScreenAction Fail(CastScreen screen, ScreenFailure failure)
    {
        screen.State = ScreenCastState.Failed;
        screen.Failure = failure;
        return ScreenAction.None;
    }
}
