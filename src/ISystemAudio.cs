namespace Sender.Desktop;

public interface ISystemAudio
{
    /// True if system-audio loopback capture is available on this platform.
    bool IsSupported { get; }

    /// Audio format guaranteed to this consumer when Start succeeds — the sender pipeline pins
    /// (GstAudioParams.RawCaps) to exactly this, so implementations MUST resample/remap their
    /// native stream to it rather than reporting whatever the device happens to deliver.
    /// Windows: 48000/2 (WasapiAdapter resamples). macOS: 24000/2 — matches the Rust sender,
    /// which resampled before the old pipe; gstreamer resamples anything for us now, so the rate
    /// there is what the receiver decodes with (GstAudioParams keys receivers ≠48000/2 to
    /// avfaudiosrc's live-24k/stereo CoreAudio-converter graph, same rate everywhere AAC runs so no
    /// remote node ever lacks the sub-20ms AAC-ELD decoder).
    int SampleRate { get; }
    /// <summary>
    /// Paired with SampleRate; both describe the format onPcm delivers after resampling, never the
    /// device's native one.
    /// </summary>
    int Channels { get; }

    /// Start capture. onPcm delivers interleaved float32 --little-endian regardless of platform--
    /// at SampleRate/Channels above; byte[] reused, contents valid for the call only. Null when
    /// capture could not start (caller streams silence).
    IAudioCapture? Start(Action<byte[], int>? onPcm);

    /// OS speaker (default render device) mute state, for multi-device silencing. False when unsupported.
    bool IsSpeakerMuted();

    /// Set the OS speaker mute. No-op when unsupported.
    void SetSpeakerMuted(bool muted);
}

/// <summary>
/// Stop ends delivery to the onPcm callback passed to Start.
/// </summary>
public interface IAudioCapture { void Stop(); }
