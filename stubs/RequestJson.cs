// Stand-in helper: reads the JSON bodies the receiver and portal stand-ins are sent.
using System.Text.Json;

namespace Sender.Desktop.Stubs;

internal static class RequestJson
{
    /// <summary>The body's root; Undefined when it is not JSON, so every read finds nothing.</summary>
    public static async Task<JsonElement> ReadAsync(HttpRequest request)
    {
        try { return (await JsonDocument.ParseAsync(request.Body)).RootElement; }
        catch (JsonException) { return default; }
    }

    public static string? Str(JsonElement body, string key) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
}
