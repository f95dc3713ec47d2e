/*
 * Classify builds these only from three non-empty strings in a 200 answer.
 */
namespace Sender.Desktop;

public record ResolvedCredentials(string ApiKey, string OrgSlug, string PortalBase);
