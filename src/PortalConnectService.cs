/*
 * Sends connection and registration requests to the portal through one shared HttpClient with an
 * 8-second timeout. ResolveAsync posts a trimmed connection code and lets ConnectResolve.Classify
 * read the reply. It caches credentials per code and device id, so retries skip the network until
 * Forget drops the entry. IsRegisteredAsync asks for a device's setup status with an API key and
 * returns null rather than throwing when the portal cannot answer. It logs only changes in that
 * failure state, through NoteRegistrationProblem.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Sender.Desktop;

/// <summary>
/// Talks to the portal: resolves connection codes to credentials and checks whether a device is registered.
/// </summary>
public class PortalConnectService
{
    private readonly static HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    private FileLoggerService _logger;
    private readonly Dictionary<string, ResolvedCredentials> _resolved;
    private string? _registrationProblem;

    public PortalConnectService(FileLoggerService logger)
    {
        _logger = logger;
        // Keys are compared ignoring case, so "ab12|Dev1" and "AB12|dev1" share one entry.
        _resolved = new Dictionary<string, ResolvedCredentials>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trimming here as well as in ResolveAsync lets Forget(" ab12 ", id) remove the entry stored
    /// for "ab12".
    /// </summary>
    private static string CacheKey(string code, string deviceId) => $"{code.Trim()}|{deviceId}";

    public void Forget(string code, string deviceId) =>
        _resolved.Remove(CacheKey(code, deviceId));

    /// <summary>
    /// Resolves once per code and device and reuses the answer on retries until it is forgotten.
    /// </summary>
    public async Task<ResolveOutcome> ResolveAsync(string code, string deviceId)
    {
        code = code.Trim();

        var cacheKey = CacheKey(code, deviceId);
        // Only successful credentials are ever stored, so rejected or unreachable attempts are
        // retried against the portal each time.
        if (_resolved.TryGetValue(cacheKey, out var cached))
        {
            _logger.Info("Setup", "Reusing credentials already resolved for this device (retry)");
            return ResolveOutcome.Resolved(cached);
        }

        try
        {
            var body = JsonSerializer.Serialize(new { code });
            var content = new StringContent(body, Encoding.UTF8, "application/json");

            var response = await Http.PostAsync($"{AppConfig.PortalApiBase}/connect/credentials", content);
            var json = await response.Content.ReadAsStringAsync();

            var outcome = ConnectResolve.Classify(response.StatusCode, json);

            // The cache is filled only when Classify produced credentials; every other outcome is
            // returned uncached.
            if (outcome.Credentials is { } resolved)
            {
                _resolved[cacheKey] = resolved;
                _logger.Info("Setup", $"Connection code resolved, org: {resolved.OrgSlug}");
            }
            else if (outcome.Kind == ResolveKind.Rejected)
                _logger.Warn("Setup", $"Portal rejected connection code: {outcome.Message}");

            return outcome;
        }
        catch (Exception ex)
        {
            _logger.Warn("Setup", $"Code pre-resolve unreachable ({ex.Message}), falling back to device-side resolve");
            return ResolveOutcome.Unreachable();
        }
    }

    /// <summary>
    /// Whether the portal knows this device as registered. Null when the portal could not be asked.
    /// </summary>
    public async Task<bool?> IsRegisteredAsync(string hardwareId, string apiKey)
    {
        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                $"{AppConfig.PortalApiBase}/devices/{Uri.EscapeDataString(hardwareId)}/setup-status");
            request.Headers.Add("X-Api-Key", apiKey);

            using var response = await Http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                NoteRegistrationProblem($"HTTP {(int)response.StatusCode}");
                return null;
            }

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            NoteRegistrationProblem(null);
            // Only a JSON true counts as registered. A missing field, false, or the string "true"
            // all yield false; a non-JSON body throws and ends in the general catch as null.
            return doc.RootElement.TryGetProperty("registered", out var registered) && registered.ValueKind == JsonValueKind.True;
        }
        catch (TaskCanceledException)
        {
            NoteRegistrationProblem($"timed out after {Http.Timeout.TotalSeconds:F0}s");
            return null;
        }
        catch (Exception ex)
        {
            NoteRegistrationProblem(ex.GetBaseException().Message);
            return null;
        }
    }

    /// <summary>Logs a change, not every check: the same problem again is one line, its recovery another.</summary>
    private void NoteRegistrationProblem(string? problem)
    {
        // Because the field starts null, the first successful check logs nothing, and repeated
        // identical failures log only once.
        if (problem == _registrationProblem) return;

        if (problem is null) _logger.Info("Setup", "Portal registration check working again");
        else _logger.Warn("Setup", $"Portal registration check failed: {problem}");

        _registrationProblem = problem;
    }
}
