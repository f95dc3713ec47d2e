// Stand-in for the portal server, which is not in this repository. It keeps to the portal part of
// ../shared/wire-contract.md: one organisation whose connection code (--code) resolves to its API
// key, an expired code (--expired), device registrations in memory, and uploaded reports stored
// in a folder (--reports, printed at start).
using System.Text.Json;
using static Sender.Desktop.Stubs.RequestJson;

namespace Sender.Desktop.Stubs;

public sealed class PortalStandIn : IAsyncDisposable
{
    private readonly string _url, _code, _reportsDir;
    private readonly string? _expired;
    private readonly string _apiKey = "key-" + Guid.NewGuid().ToString("N");
    private readonly HashSet<string> _registered = new();
    private WebApplication? _app;

    public PortalStandIn(Options o)
    {
        _url = o.Required("--urls");
        _code = o.Required("--code");
        _expired = o.Value("--expired");
        _reportsDir = o.Value("--reports") ?? Path.Combine(Path.GetTempPath(), "portal-stand-in-reports");
    }

    public static async Task<int> RunAsync(string[] args)
    {
        await using var portal = new PortalStandIn(new Options(args));
        await portal.StartAsync();
        Console.Error.WriteLine($"portal on {portal._url}; reports are stored in {portal._reportsDir}");
        await portal._app!.WaitForShutdownAsync();
        return 0;
    }

    public async Task StartAsync()
    {
        Directory.CreateDirectory(_reportsDir);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(_url);
        _app = builder.Build();
        _app.MapPost("/connect/credentials", async (HttpRequest r) =>
        {
            int status = CodeStatus(Str(await ReadAsync(r), "code"));
            return status == 200
                ? Results.Json(new { api_key = _apiKey, org_slug = "stand-in-org", portal_base = _url })
                : Results.StatusCode(status);
        });
        _app.MapGet("/devices/{id}/setup-status", (string id, HttpRequest r) =>
        {
            if (r.Headers["X-Api-Key"] != _apiKey) return Results.Unauthorized();
            lock (_registered) return Results.Json(new { registered = _registered.Contains(id) });
        });
        _app.MapPost("/devices/{id}/register", async (string id, HttpRequest r) =>
        {
            var body = await ReadAsync(r);
            int status = Str(body, "api_key") is { } key ? (key == _apiKey ? 200 : 404) : CodeStatus(Str(body, "connection_code"));
            if (status == 200) lock (_registered) _registered.Add(id);
            return Results.StatusCode(status);
        });
        _app.MapPost("/reports", async (HttpRequest r) =>
        {
            var form = await r.ReadFormAsync();
            string name = $"report-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}";
            if (form.Files["logs"] is { } logs)
            {
                await using var file = File.Create(Path.Combine(_reportsDir, name + ".zip"));
                await logs.CopyToAsync(file);
            }
            await File.WriteAllTextAsync(Path.Combine(_reportsDir, name + ".json"),
                JsonSerializer.Serialize(form.ToDictionary(f => f.Key, f => f.Value.ToString())));
            return Results.Ok();
        });
        await _app.StartAsync();
    }

    /// <summary>200 for the organisation's code, 410 for the expired one, else 404.</summary>
    private int CodeStatus(string? code) =>
        code?.Trim() == _code ? 200 : _expired is not null && code?.Trim() == _expired ? 410 : 404;

    public async ValueTask DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }
}
