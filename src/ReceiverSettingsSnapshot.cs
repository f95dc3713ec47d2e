using System.Text.Json;

namespace Sender.Desktop;

/// <summary>
/// The receiver's settings as read from its GET /settings response.
/// </summary>
public record ReceiverSettingsSnapshot(string Resolution = "Auto", bool PinRequired = false);
