namespace Sender.Desktop;

/// <summary>
/// Builds every gst-launch string for a live cast, in one place so no platform retypes
/// them. Platforms supply only the capture source and the encoder.
///
/// The RTP/Opus payload settings are part of the wire contract with the receiver and stay
/// literal in <see cref="Encode"/>.
/// </summary>
public static class CastPipeline
{
    /// <summary>
    /// The SRT latency for the leg to the receiver. Every receiver-facing path uses this
    /// constant; the relay's local mailbox hop uses <see cref="MailboxLatencyMs"/> instead.
    /// </summary>
    public const int SrtLatencyMs = 120;

    /// <remarks>
    /// The SRT latency for the relay's local loopback hop.
    /// </remarks>
    private const int MailboxLatencyMs = 20;

    /// <summary>
    /// The single encoded stream, caller into the receiver's listener. A broken connection ends the
    /// process rather than reconnecting, so a receiver that drops the stream is noticed.
    /// </summary>
    public static string ToReceiver(string ip, int port) =>
        $"srtsink uri=srt://{ip}:{port} mode=caller latency={SrtLatencyMs} wait-for-connection=true sync=false auto-reconnect=false";

    /// <remarks>
    /// A local listener bound to 127.0.0.1 that the relay pulls the stream from.
    /// </remarks>
    public static string ToMailbox(int port) =>
        $"srtsink uri=srt://:{port} localaddress=127.0.0.1 localport={port} mode=listener latency={MailboxLatencyMs} wait-for-connection=false sync=false";

    /// <summary>
    /// Pulls the stream from the local mailbox as a caller and forwards it to the receiver.
    /// </summary>
    public static string Relay(int mailboxPort, string ip, int port) =>
        $"srtsrc uri=srt://127.0.0.1:{mailboxPort} mode=caller latency={MailboxLatencyMs} ! {ToReceiver(ip, port)}";

    /// <summary>
    /// The shared encode tail: the platform's video source and optional encoder, packed as
    /// H.264 RTP, plus optionally raw PCM audio read from stdin and encoded to Opus RTP.
    /// Both streams go through one <c>rtpfunnel</c> into the given sink, video linked first.
    /// </summary>
    public static string Encode(
        string videoCapture, string? encoderElement,
        bool includeAudio, int sampleRate, int channels, string sink)
    {
        // OfType drops the null entry when no encoder is given, so no stray "!" is left. In that
        // case the capture string must already produce H.264 to match the caps that follow.
        // config-interval=1 resends SPS/PPS every second, so a receiver that joins late can start
        // decoding.
        var video = string.Join(" ",
            new[]
            {
                videoCapture,
                encoderElement is null ? null : "! " + encoderElement,
                "! video/x-h264,stream-format=byte-stream,alignment=au",
                "! rtph264pay pt=97 config-interval=1 mtu=1316",
                "! mux.",
            }.OfType<string>());

        // fdsrc fd=0 reads stdin, so the caller must write raw s16le PCM at exactly sampleRate and
        // channels, or the audio plays at the wrong speed or garbled. Without audio this part is
        // an empty string.
        var audio = includeAudio
            ? string.Join(" ",
                "fdsrc fd=0 do-timestamp=true",
                $"! rawaudioparse use-sink-caps=false format=pcm pcm-format=s16le sample-rate={sampleRate} num-channels={channels}",
                "! audioconvert",
                "! audioresample",
                "! opusenc bitrate=128000 frame-size=10",
                "! rtpopuspay pt=96",
                "! mux.")
            : "";

        // The funnel is named before the tails so their "mux." links resolve to it. Trim drops the
        // trailing space an empty audio part leaves. Output order: funnel and sink, then video,
        // then audio.
        return string.Join(" ", $"rtpfunnel name=mux ! {sink}", video, audio).Trim();
    }
}
