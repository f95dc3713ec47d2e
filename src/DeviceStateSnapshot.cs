namespace Sender.Desktop;

/// <summary>
/// The device's GET /api/state answer. Any field the device left out is null.
/// </summary>
public record DeviceStateSnapshot(string? State, string? DeviceId, string? LastSetupError);
