// Stand-in for the desktop shell, which is not in this repository: a console host for IpcBridge.
// Each line of standard input goes to IpcBridge.Handle; each post to the window is written to
// standard output as one JSON line (the sender's own log lines go to standard error).
using Sender.Desktop;
using Velopack;

namespace Sender.Desktop.Stubs;

public static class Shell
{
    public static int Run(string[] args)
    {
        // Velopack must see the process first: it may be an install or update hook.
        VelopackApp.Build().Run();

        var posts = Console.Out;
        Console.SetOut(Console.Error);
        var host = new ConsoleHost(posts);
        IpcBridge.UseMockDevices = args.Contains("--ui-test");
        IpcBridge.Init(BuildPlatform(), host);

        string? line;
        while (!host.Closed && (line = Console.In.ReadLine()) is not null)
        {
            if (line.Trim().Length > 0) IpcBridge.Handle(line);
        }
        IpcBridge.ShutdownStreaming();
        return 0;
    }

    /// <summary>
    /// The stand-in platform. The Wi-Fi networks come from SENDER_WIFI_NETWORKS ("ssid:signal,…")
    /// and the current one from SENDER_WIFI_CURRENT (default: the first listed).
    /// </summary>
    public static Platform BuildPlatform()
    {
        var networks = (Environment.GetEnvironmentVariable("SENDER_WIFI_NETWORKS") ?? "StandIn-Home:80")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(n => n.Split(':'))
            .Select(p => new WifiNetwork(p[0], p.Length > 1 && int.TryParse(p[1], out int s) ? s : 50))
            .ToList();
        var current = Environment.GetEnvironmentVariable("SENDER_WIFI_CURRENT") ?? networks.FirstOrDefault()?.Ssid;
        var media = new StandInMedia();
        return new Platform(new StandInScreens(media), new StandInWifi(networks, current), new StandInAudio(), media);
    }
}

/// <summary>What a window would do, printed; Close ends the input loop.</summary>
public sealed class ConsoleHost(TextWriter posts) : IAppHost
{
    private readonly object _lock = new();

    public bool Closed { get; private set; }

    public void Post(string json)
    {
        lock (_lock) { posts.WriteLine(json); posts.Flush(); }
    }

    public void Minimize() => Console.Error.WriteLine("[window] minimize");
    public void ToggleMaximize() => Console.Error.WriteLine("[window] toggle maximize");
    public void Close()
    {
        Console.Error.WriteLine("[window] close");
        Closed = true;
    }
    public void OpenFolder(string path) => Console.Error.WriteLine($"[window] open folder {path}");
}
