using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Sender.Desktop;

/// <summary>
/// One running gst-launch process of a cast: the encoder (fed the system sound on stdin when
/// there is any) or a multi-cast relay. Tells its owner once when it ends on its own, and why.
/// </summary>
internal sealed partial class CastProcess
{
    /// <summary>10 ms of sound per write keeps the audio latency low without flooding the pipe.</summary>
    private static readonly TimeSpan AudioChunk = TimeSpan.FromMilliseconds(10);

    private readonly Process _process;
    private readonly FileLoggerService _logger;
    private readonly HashSet<string> _captureElements;
    private readonly object _stdinLock = new();
    private IAudioCapture? _capture;
    private CancellationTokenSource? _silence;
    private volatile bool _stopped;
    private volatile string? _error;

    /// <param name="capture">The capture part of the pipeline: an error from one of its elements means capture stopped.</param>
    /// <param name="ended">Called once when the process ends without <see cref="Stop"/>.</param>
    public CastProcess(string launch, string pipeline, IMediaBackend media, FileLoggerService logger,
        ISystemAudio? audio, string capture, Action<CastEndReason> ended)
    {
        _logger = logger;
        _captureElements = ElementNames(capture);
        _process = new Process
        {
            StartInfo = new ProcessStartInfo(launch, pipeline)
            {
                UseShellExecute = false, RedirectStandardInput = audio is not null,
                RedirectStandardOutput = true, RedirectStandardError = true,
            },
            EnableRaisingEvents = true,
        };
        _process.OutputDataReceived += (_, e) => Note(e.Data);
        _process.ErrorDataReceived += (_, e) => Note(e.Data);
        _process.Exited += (_, _) =>
        {
            StopAudio();
            if (_stopped) return;
            _logger.Warn("Streaming", $"gst-launch exited ({_process.ExitCode}): {_error}");
            ended(IsCaptureError(_error) ? CastEndReason.CaptureStopped : CastEndReason.ConnectionLost);
        };
        _logger.Info("Streaming", "gst-launch " + pipeline);
        _process.Start();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        media.TieToAppLifetime(_process);
        if (audio is not null) StartAudio(audio);
    }

    public bool HasExited => _process.HasExited;

    /// <summary>Ends the process and the sound feeding it; no end is reported.</summary>
    public void Stop()
    {
        _stopped = true;
        StopAudio();
        try
        {
            _process.Kill(entireProcessTree: true);
            _process.WaitForExit(3000);
        }
        catch (InvalidOperationException) { /* already gone */ }
    }

    private void Note(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        // The first element to fail is the cause; the rest fail because it did.
        if (line.StartsWith("ERROR: from element")) _error ??= line;
        if (line.StartsWith("ERROR") || line.StartsWith("WARNING")) _logger.Warn("gst", line);
    }

    /// <summary>
    /// gst-launch names the failing element as ".../GstType:factoryN: message"; it is the
    /// capture's when its factory is one of the capture part's.
    /// </summary>
    private bool IsCaptureError(string? error) =>
        error is not null && FailingElement().Match(error) is { Success: true } m
        && _captureElements.Contains(m.Groups[1].Value);

    /// <summary>The factory names of a pipeline part, e.g. "videotestsrc" and "videoconvert"; caps are skipped.</summary>
    private static HashSet<string> ElementNames(string part) => part.Split('!')
        .Select(s => s.Trim().Split(' ')[0])
        .Where(name => name.Length > 0 && !name.Contains('/'))
        .ToHashSet();

    [GeneratedRegex(@"from element [^ ]*/Gst\w+:([a-z0-9_-]+?)\d*:")]
    private static partial Regex FailingElement();

    /// <summary>Converts the captured float32 to the s16le the pipeline reads; silence when capture can't start.</summary>
    private void StartAudio(ISystemAudio audio)
    {
        var stdin = _process.StandardInput.BaseStream;
        byte[] pcm = [];
        _capture = audio.Start((buffer, count) =>
        {
            int samples = count / 4;
            if (pcm.Length < samples * 2) pcm = new byte[samples * 2];
            for (int i = 0; i < samples; i++)
            {
                float f = Math.Clamp(BitConverter.ToSingle(buffer, i * 4), -1f, 1f);
                BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(f * short.MaxValue));
            }
            Write(stdin, pcm, samples * 2);
        });
        if (_capture is not null) return;

        _silence = new CancellationTokenSource();
        var token = _silence.Token;
        var zeros = new byte[(int)(audio.SampleRate * AudioChunk.TotalSeconds) * audio.Channels * 2];
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(AudioChunk);
            try
            {
                while (await timer.WaitForNextTickAsync(token)) Write(stdin, zeros, zeros.Length);
            }
            catch (OperationCanceledException) { /* the cast ended */ }
        });
    }

    private void Write(Stream stdin, byte[] data, int count)
    {
        lock (_stdinLock)
        {
            if (_stopped || _process.HasExited) return;
            try { stdin.Write(data, 0, count); stdin.Flush(); }
            catch (IOException) { /* the pipeline ended; Exited reports it */ }
        }
    }

    private void StopAudio()
    {
        _capture?.Stop();
        _capture = null;
        _silence?.Cancel();
    }
}
