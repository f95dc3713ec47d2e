namespace Sender.Desktop;

/// <summary>
/// Outcome of a setup step. Error carries the device's wire code (see <see cref="SetupErrors"/>)
/// when the failure came from it, so callers need not parse Message.
/// </summary>
public record SetupResult(bool Success, string Message, string? Error = null);
