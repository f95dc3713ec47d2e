using System;
using System.Text.Json;

namespace Sender.Desktop;

/// <summary>
/// Reads the receiver's GET /state JSON. Anything that is not an object, or does
/// not parse, falls back to a conservative value.
/// </summary>
public static class ReceiverStateJson
{
    /// <summary>
    /// A missing, non-string or unrecognised "state" reads as Unknown, matched case-insensitively.
    /// </summary>
    public static ReceiverCastState CastState(string json) => Read(json,
        root => root.TryGetProperty("state", out var value)
            && value.ValueKind == JsonValueKind.String
            && Enum.TryParse<ReceiverCastState>(value.GetString(), ignoreCase: true, out var state)
                ? state
                : ReceiverCastState.Unknown,
        fallback: ReceiverCastState.Unknown);

    /// <summary>
    /// The receiver's own "busy" flag when it sends one. Older receivers lack the field and we fall
    /// back to computing it from the state.
    /// </summary>
    public static bool IsBusy(string json) => Read(json,
        root =>
        {
            // Only a JSON true or false counts as reported; any other kind, such as a string or
            // null, falls through to the state.
            var reported = root.TryGetProperty("busy", out var value)
                && value.ValueKind is JsonValueKind.True or JsonValueKind.False;
            if (reported)
                return value.GetBoolean();
            // Parses the document a second time to reuse the state rule; Connecting and Streaming
            // count as busy.
            var state = CastState(json);
            return state is ReceiverCastState.Connecting or ReceiverCastState.Streaming;
        },
        fallback: false);

    /// <summary>
    /// Whether the receiver reports multi-streaming as enabled. A receiver that
    /// lacks the field reads as not enabled.
    /// </summary>
    public static bool MultiStreamingEnabled(string json) => Read(json,
        root => root.TryGetProperty("multiStreamingEnabled", out var value) && value.ValueKind == JsonValueKind.True,
        fallback: false);

    /// <summary>
    /// A root that is not an object, or text that fails to parse, gives the fallback; only
    /// JsonException is caught, so a null string still throws.
    /// </summary>
    private static T Read<T>(string json, Func<JsonElement, T> read, T fallback)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind is JsonValueKind.Object ? read(doc.RootElement) : fallback;
        }
        catch (JsonException)
        {
            return fallback;
        }
    }
}
