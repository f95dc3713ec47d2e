namespace Sender.Desktop;

public partial class StreamingService
{
    private const string NoMultiCast = "Casting to several devices isn't available yet.";

    public bool IsMultiCasting => false;
    public string? MultiCastResolution => null;

    public event Action? MultiCastChanged;
    public event Action<CastEndReason>? MultiCastEndedUnexpectedly;

    public IReadOnlyCollection<CastScreen> CurrentMultiCastScreens() => [];
    public void StartMultiCast(List<ReceiverDevice> targets, ScreenInfo screen) => throw new NotSupportedException(NoMultiCast);
    public void AddScreen(ReceiverDevice device) => throw new NotSupportedException(NoMultiCast);
    public Task RemoveScreenAsync(string ip) => Task.CompletedTask;
    public void RetryScreen(string ip) { }
    public Task<bool> SetScreenAudioAsync(string ip, bool on) => Task.FromResult(false);
    public Task StopMultiCastAsync() => Task.CompletedTask;
    public static Task<bool?> ReadMultiStreamingAsync(string ip) => Task.FromResult<bool?>(null);
}
