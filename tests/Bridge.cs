using System.Collections.Concurrent;
using System.Text.Json;
using Sender.Desktop.Stubs;

// IpcBridge is one static per process, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sender.Desktop.Tests;

/// <summary>
/// The sender as the shell joins it: IpcBridge on the stand-in platform, with a host that keeps
/// every post so a test can wait for a reply or an event.
/// </summary>
public sealed class Bridge : IAppHost
{
    private static readonly Lazy<Bridge> Shared = new(() =>
    {
        Environment.SetEnvironmentVariable("SENDER_WIFI_NETWORKS", "Home:80,SolvoVo-Setup-T1:60");
        Environment.SetEnvironmentVariable("SENDER_HOTSPOT_IP", HotspotIp);
        Environment.SetEnvironmentVariable("SENDER_PORTAL_API_BASE", PortalUrl);
        var platform = Shell.BuildPlatform();
        var bridge = new Bridge { Speaker = platform.Audio };
        IpcBridge.Init(platform, bridge);
        return bridge;
    });
    private static int _nextId;

    /// <summary>Where the setup hotspot's receiver and the portal stand-in are for the tests.</summary>
    public const string HotspotIp = "127.0.0.39", PortalUrl = "http://127.0.0.1:9123";

    private readonly BlockingCollection<JsonElement> _posts = new();
    private readonly List<JsonElement> _seen = new();

    public static Bridge Instance => Shared.Value;
    public int Closes { get; private set; }
    public string? OpenedFolder { get; private set; }
    /// <summary>The stand-in platform's system sound, whose speaker a cast mutes.</summary>
    public ISystemAudio Speaker { get; private init; } = null!;

    /// <summary>Sends one IPC line and returns the reply's payload (Undefined when it has none).</summary>
    public JsonElement Ask(string action, object? payload = null, int seconds = 20)
    {
        int id = Interlocked.Increment(ref _nextId);
        IpcBridge.Handle(JsonSerializer.Serialize(new { action, requestId = id, payload }));
        var reply = Wait(p => p.TryGetProperty("requestId", out var r) && r.GetInt32() == id, seconds);
        return reply.TryGetProperty("payload", out var body) ? body : default;
    }

    public void Send(string action, object? payload = null) =>
        IpcBridge.Handle(JsonSerializer.Serialize(new { action, payload }));

    /// <summary>The payload of the next broadcast of this event posted since the last <see cref="Forget"/>.</summary>
    public JsonElement Event(string name, Func<JsonElement, bool>? where = null, int seconds = 20) =>
        Wait(p => p.TryGetProperty("event", out var e) && e.GetString() == name
                  && (where is null || where(p.GetProperty("payload"))), seconds).GetProperty("payload");

    /// <summary>Drops what was posted so far, so later waits see only new posts.</summary>
    public void Forget()
    {
        lock (_seen) _seen.Clear();
        while (_posts.TryTake(out _)) { }
    }

    private JsonElement Wait(Func<JsonElement, bool> match, int seconds)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        lock (_seen)
        {
            int i = _seen.FindIndex(p => match(p));
            if (i >= 0) { var found = _seen[i]; _seen.RemoveAt(i); return found; }
        }
        while (_posts.TryTake(out var post, deadline - DateTime.UtcNow is var left && left > TimeSpan.Zero ? left : TimeSpan.Zero))
        {
            if (match(post)) return post;
            lock (_seen) _seen.Add(post);
        }
        throw new TimeoutException("No matching post within " + seconds + " s");
    }

    public void Post(string json) => _posts.Add(JsonDocument.Parse(json).RootElement.Clone());
    public void Minimize() { }
    public void ToggleMaximize() { }
    public void Close() => Closes++;
    public void OpenFolder(string path) => OpenedFolder = path;
}

/// <summary>Receiver stand-ins in this process, as `stubs receiver …` would start them.</summary>
public static class Receivers
{
    public static async Task<ReceiverStandIn> StartAsync(params string[] args)
    {
        var receiver = new ReceiverStandIn(new Options(args));
        await receiver.StartAsync();
        return receiver;
    }

    /// <summary>Waits for the stand-in to report a state, e.g. "streaming" once stream bytes arrive.</summary>
    public static async Task<bool> ReachesAsync(this ReceiverStandIn receiver, string state, int seconds = 15)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(200))
            if (receiver.State == state) return true;
        return false;
    }
}
