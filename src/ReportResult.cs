namespace Sender.Desktop;

/// <summary>
/// Result of submitting a diagnostic report.
/// </summary>
public record ReportResult(bool Success, string Message);
