/*
 * Tests casting to several receivers at once, first through the Bridge against started receivers,
 * then directly against MultiCastScreens, the per-screen rules. The end-to-end tests send start,
 * add, audio, remove and stop commands and wait on multicast:state broadcasts through AllStreaming
 * and Screen. The unit tests feed MultiCastScreens start outcomes, polls and relay exits at
 * explicit times built by S. They then check the returned ScreenAction and the screen's state,
 * failure, mute and rearm delay.
 */
using System.Text.Json;

namespace Sender.Desktop.Tests;

public class MultiCastTests
{
    private static Bridge Ui => Bridge.Instance;

    /// <summary>
    /// Casting to nullable lets FirstOrDefault yield null instead of a default JsonElement when no
    /// screen has that ip, which the removal check relies on.
    /// </summary>
    private static JsonElement? Screen(JsonElement state, string ip) =>
        state.GetProperty("screens").EnumerateArray().Cast<JsonElement?>().FirstOrDefault(s => s!.Value.GetProperty("ip").GetString() == ip);

    /// <summary>The next multicast:state broadcast in which every named screen is streaming.</summary>
    private static JsonElement AllStreaming(params string[] ips) => Ui.Event("multicast:state",
        state => ips.All(ip => Screen(state, ip)?.GetProperty("state").GetString() == "Streaming"), seconds: 40);

    [Fact]
    public async Task MultiCastStreamsToEachReceiverWithOneSoundUntilStopped()
    {
        // Only A and B get --multi, so C is the one eligibility reports false for, yet it can
        // still be added to a running cast.
        await using var a = await Receivers.StartAsync("--ip", "127.0.0.42", "--name", "A", "--id", "mc-42", "--multi");
        await using var b = await Receivers.StartAsync("--ip", "127.0.0.43", "--name", "B", "--id", "mc-43", "--multi");
        await using var c = await Receivers.StartAsync("--ip", "127.0.0.44", "--name", "C", "--id", "mc-44");
        Ui.Ask("discovery:scan");
        Ui.Forget();

        var eligible = Ui.Ask("multicast:eligibility").GetProperty("devices");
        Assert.Equal((true, true, false), (eligible.GetProperty("mc-42").GetBoolean(), eligible.GetProperty("mc-43").GetBoolean(), eligible.GetProperty("mc-44").GetBoolean()));

        Assert.True(Ui.Ask("multicast:start", new { deviceIds = new[] { "mc-42", "mc-43" } }).GetProperty("ok").GetBoolean());
        var state = AllStreaming("127.0.0.42", "127.0.0.43");
        // The first screen in the start list gets the sound and the second starts muted; the
        // bridge's view and each receiver's own AudioOn must agree.
        Assert.Equal((true, false), (Screen(state, "127.0.0.42")!.Value.GetProperty("audio").GetBoolean(), Screen(state, "127.0.0.43")!.Value.GetProperty("audio").GetBoolean()));
        Assert.Equal((true, false), (a.AudioOn, b.AudioOn));

        Assert.True(Ui.Ask("multicast:add", new { deviceId = "mc-44" }).GetProperty("ok").GetBoolean());
        AllStreaming("127.0.0.44");
        Assert.True(await c.ReachesAsync("streaming"));

        // Moving the sound takes two calls, muting A and then unmuting B, and only the end state
        // is asserted.
        Assert.True(Ui.Ask("multicast:audio", new { ip = "127.0.0.42", on = false }).GetProperty("ok").GetBoolean());
        Assert.True(Ui.Ask("multicast:audio", new { ip = "127.0.0.43", on = true }).GetProperty("ok").GetBoolean());
        Assert.Equal((false, true), (a.AudioOn, b.AudioOn));

        Ui.Ask("multicast:remove", new { ip = "127.0.0.44" });
        // A removed screen leaves the state at once, and its receiver must return to idle within 5
        // seconds.
        Assert.Null(Screen(Ui.Ask("multicast:state"), "127.0.0.44"));
        Assert.True(await c.ReachesAsync("idle", 5));

        Ui.Ask("multicast:stop");
        Assert.False(Ui.Ask("multicast:state").GetProperty("active").GetBoolean());
        Assert.True(await a.ReachesAsync("idle", 5) && await b.ReachesAsync("idle", 5));
    }

    [Fact]
    public async Task AReceiverWhoseListenerEndsIsRearmedAndStreamsAgain()
    {
        await using var a = await Receivers.StartAsync("--ip", "127.0.0.45", "--name", "A", "--id", "mc-45", "--multi");
        Ui.Ask("discovery:scan");
        Ui.Forget();
        Ui.Ask("multicast:start", new { deviceIds = new[] { "mc-45" } });
        AllStreaming("127.0.0.45");

        using var http = new HttpClient();
        (await http.PostAsync("http://127.0.0.45:8080/stop", null)).EnsureSuccessStatusCode();
        Ui.Event("multicast:state", s => Screen(s, "127.0.0.45")?.GetProperty("state").GetString() == "Rearming", seconds: 30);
        AllStreaming("127.0.0.45");
        Ui.Ask("multicast:stop");
    }
}

/// <summary>The per-screen rules the multi-cast rests on.</summary>
public class MultiCastScreensTests
{
    private static TimeSpan S(double seconds) => TimeSpan.FromSeconds(seconds);

    [Fact]
    public void StartOutcomesDecideEachScreen()
    {
        var screens = new MultiCastScreens();
        foreach (var ip in new[] { "a", "b", "c", "d" }) screens.Add(ip, 5000, ip, S(0));

        Assert.Equal(ScreenAction.StartRelay, screens.OnStartResult("a", StartOutcome.Started, S(0)));
        Assert.Equal((ScreenCastState.Starting, true), (screens.Find("a")!.State, screens.Find("a")!.WeStarted));
        Assert.Equal(ScreenAction.None, screens.OnStartResult("b", StartOutcome.PinRequired, S(0)));
        Assert.Equal((ScreenCastState.Failed, ScreenFailure.PinRequired), (screens.Find("b")!.State, screens.Find("b")!.Failure));
        Assert.Equal(ScreenAction.None, screens.OnStartResult("c", StartOutcome.Busy, S(0)));
        Assert.Equal(ScreenFailure.Busy, screens.Find("c")!.Failure);
        // An Error answer leads to Rearm rather than a failure.
        Assert.Equal(ScreenAction.Rearm, screens.OnStartResult("d", StartOutcome.Error, S(0)));
        // The failed start may have been taken, so a busy answer right after it is our own cast.
        Assert.Equal(ScreenAction.Rearm, screens.OnStartResult("d", StartOutcome.Busy, S(1)));
        Assert.Equal(ScreenCastState.Rearming, screens.Find("d")!.State);

        // Only the first screen has the sound, and a failed screen that comes back takes it when free.
        Assert.Equal([false, true, true, true], new[] { "a", "b", "c", "d" }.Select(ip => screens.Find(ip)!.AudioMuted));
        // At t=2 the screen holding the sound leaves; b, failed with PinRequired, is added again
        // and comes back unmuted while c and d stay muted.
        screens.Remove("a", S(2));
        Assert.False(screens.Add("b", 5000, "b", S(2)).screen.AudioMuted);
    }

    [Fact]
    public void AnIdleReceiverIsRearmedAfterTheGraceWithGrowingDelays()
    {
        var screens = new MultiCastScreens();
        var screen = screens.Add("a", 5000, "a", S(0)).screen;
        screens.OnStartResult("a", StartOutcome.Started, S(0));

        // After Started at t=0, an Idle poll at t=2 is still within the grace, while one at t=7
        // asks for Rearm, so the grace ends between 2 and 7 seconds.
        Assert.Equal(ScreenAction.None, screens.OnPoll("a", ReceiverCastState.Idle, S(2)));
        Assert.Equal(ScreenAction.Rearm, screens.OnPoll("a", ReceiverCastState.Idle, S(7)));
        // The delay doubles with each rearm in a row: 2 s after the first, 4 s after the second at
        // t=16.
        Assert.Equal(S(2), screens.RearmDelay(screen));
        screens.OnStartResult("a", StartOutcome.Started, S(9));
        Assert.Equal(ScreenAction.Rearm, screens.OnPoll("a", ReceiverCastState.Idle, S(16)));
        Assert.Equal(S(4), screens.RearmDelay(screen));

        screens.OnStartResult("a", StartOutcome.Started, S(20));
        screens.OnPoll("a", ReceiverCastState.Streaming, S(22));
        // A Streaming poll brings the delay back to 2 s.
        Assert.Equal((ScreenCastState.Streaming, S(2)), (screen.State, screens.RearmDelay(screen)));
        // An Unknown poll at t=33, 11 s after the Streaming one at 22, marks the screen
        // NotResponding.
        screens.OnPoll("a", ReceiverCastState.Unknown, S(33));
        Assert.Equal(ScreenCastState.NotResponding, screen.State);
    }

    [Fact]
    public void AnExitedRelayIsRestartedUntilTheScreenIsGivenUpThenRevivedWhenItAnswers()
    {
        var screens = new MultiCastScreens();
        var screen = screens.Add("a", 5000, "a", S(0)).screen;
        // A relay exit before any Started outcome asks for nothing.
        Assert.Equal(ScreenAction.None, screens.OnRelayExited("a", S(0)));
        screens.OnStartResult("a", StartOutcome.Started, S(0));

        // After Started at 0, exits at 5 and 64 restart the relay, but one at 65 gives the screen
        // up as Unreachable.
        Assert.Equal(ScreenAction.RestartRelay, screens.OnRelayExited("a", S(5)));
        Assert.Equal(ScreenAction.RestartRelay, screens.OnRelayExited("a", S(64)));
        Assert.Equal(ScreenAction.None, screens.OnRelayExited("a", S(65)));
        Assert.Equal((ScreenCastState.Failed, ScreenFailure.Unreachable), (screen.State, screen.Failure));

        // An Idle poll at 66 returns None; after an Unknown poll at 68, the Idle at 70 brings the
        // screen back to Rearming.
        Assert.Equal(ScreenAction.None, screens.OnPoll("a", ReceiverCastState.Idle, S(66)));
        screens.OnPoll("a", ReceiverCastState.Unknown, S(68));
        Assert.Equal(ScreenAction.Rearm, screens.OnPoll("a", ReceiverCastState.Idle, S(70)));
        Assert.Equal(ScreenCastState.Rearming, screen.State);
    }
}
