using System;

namespace Sender.Desktop;

/// <summary>
/// Single source of truth for the auth portal API base.
/// </summary>
public static class AppConfig
{
    /// <summary>
    /// Must stay an absolute URI, since PortalBase parses it on every read; any "api." is removed
    /// from the host. SENDER_PORTAL_API_BASE, when set, points it at another portal.
    /// </summary>
    public static string PortalApiBase =>
        Environment.GetEnvironmentVariable("SENDER_PORTAL_API_BASE") ?? "https://api.portal.example";

    /// <summary>Portal host, derived from PortalApiBase.</summary>
    public static string PortalBase => new Uri(PortalApiBase).Host.Replace("api.", "");
}
