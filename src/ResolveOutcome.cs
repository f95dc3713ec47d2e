/*
 * Holds one classified /resolve answer; each factory fills only the field its kind uses.
 */
namespace Sender.Desktop;

public record ResolveOutcome(ResolveKind Kind, ResolvedCredentials? Credentials, string? Message)
{
    public static ResolveOutcome Resolved(ResolvedCredentials c) => new(ResolveKind.Resolved, c, null);
    public static ResolveOutcome Rejected(string message) => new(ResolveKind.Rejected, null, message);
    /// <summary>
    /// Unreachable carries neither credentials nor a message.
    /// </summary>
    public static ResolveOutcome Unreachable() => new(ResolveKind.Unreachable, null, null);
}
