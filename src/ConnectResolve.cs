using System.Net;
using System.Text;
using System.Text.Json;

namespace Sender.Desktop;

/// <summary>
/// Classifies the portal's /resolve answer and builds the POST /api/config body
/// the same way for both hosts, so the wire shape exists exactly once, host side.
/// </summary>
public static class ConnectResolve
{
    /// <summary>Classifies a /resolve response: 200 needs a body carrying the full non-empty triple; 404/410 are the portal refusing; anything else (or a 200 that doesn't parse) means we could not reach a decision.</summary>
    public static ResolveOutcome Classify(HttpStatusCode status, string json)
    {
        // Only a 200 is parsed. Any body problem on a 200 becomes Unreachable, never Rejected.
        if (status == HttpStatusCode.OK)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // GetProperty throws when a key is missing and GetString throws on a non-string
                // value. Both land in the catch below.
                var apiKey = root.GetProperty("api_key").GetString();
                var orgSlug = root.GetProperty("org_slug").GetString();
                var portalBase = root.GetProperty("portal_base").GetString();
                // A JSON null or an empty string in any of the three fields also falls through to
                // Unreachable.
                if (!string.IsNullOrEmpty(apiKey) && !string.IsNullOrEmpty(orgSlug) && !string.IsNullOrEmpty(portalBase))
                    return ResolveOutcome.Resolved(new ResolvedCredentials(apiKey, orgSlug, portalBase));
            }
            catch (Exception) { /* falls through to Unreachable */ }
            return ResolveOutcome.Unreachable();
        }

        // Only 404 and 410 carry a message for the user. Every other status, including other 2xx
        // codes, counts as Unreachable.
        return status switch
        {
            HttpStatusCode.NotFound => ResolveOutcome.Rejected("That connection code wasn't recognized. Check it, or generate a fresh one and try again."),
            HttpStatusCode.Gone => ResolveOutcome.Rejected("That connection code has expired. Generate a fresh one and try again."),
            _ => ResolveOutcome.Unreachable()
        };
    }

    /// <summary>
    /// The one POST /api/config body both hosts send. Without resolved credentials the
    /// connection code is sent and the portal base falls back to the given one.
    /// </summary>
    public static object BuildConfigPayload(
        string wifiSsid, string wifiPassword, string connectionCode,
        string? deviceName, ResolvedCredentials? credentials, string fallbackPortalBase,
        string? eapMethod, string? eapIdentity, string? eapPassword, string? phase2Auth,
        string? caCertMode, string? domain, string? anonymousIdentity) =>
        new
        {
            wifi_ssid = wifiSsid,
            wifi_password = wifiPassword,
            // Sent only when no resolve succeeded; otherwise the api_key goes instead.
            connection_code = credentials is null ? connectionCode : null,
            api_key = credentials?.ApiKey,
            org_slug = credentials?.OrgSlug,
            device_name = deviceName,
            portal_base = credentials?.PortalBase ?? fallbackPortalBase,
            eap_method = eapMethod,
            eap_identity = eapIdentity,
            eap_password = eapPassword,
            phase2_auth = phase2Auth,
            ca_cert_mode = caCertMode,
            domain,
            anonymous_identity = anonymousIdentity,
        };
}
