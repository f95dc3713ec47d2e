/*
 * Turns a receiver's settings JSON into a snapshot. The resolution defaults to "Auto" and the PIN
 * flag to false when fields are missing or of another type, and all defaults are returned when the
 * text is not valid JSON.
 */
using System.Text.Json;

namespace Sender.Desktop;

public static class ReceiverSettingsParser
{
    /// <summary>
    /// Reads the receiver's settings from its GET /settings response.
    /// </summary>
    public static ReceiverSettingsSnapshot Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            var resolution = root.TryGetProperty("resolution", out var r) && r.ValueKind == JsonValueKind.String
                ? r.GetString() ?? "Auto"
                : "Auto";

            var pinRequired = root.TryGetProperty("pinRequired", out var p) && p.ValueKind == JsonValueKind.True;

            return new ReceiverSettingsSnapshot(resolution, pinRequired);
        }
        catch (JsonException)
        {
            return new ReceiverSettingsSnapshot();
        }
    }
}
