using System;

namespace Sender.Desktop;

/// <summary>
/// Single source of truth for the auth portal API base.
/// </summary>
public static class AppConfig
{
    /// <summary>
    /// Must stay an absolute URI, since PortalBase parses it on every read; any "api." is removed
    /// from the host.
    /// </summary>
    public const string PortalApiBase = "https://api.portal.example";

    /// <summary>Portal host, derived from PortalApiBase.</summary>
    public static string PortalBase => new Uri(PortalApiBase).Host.Replace("api.", "");
}
