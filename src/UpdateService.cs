/*
 * Checks a Velopack release feed, downloads any newer release in the background, and applies it
 * later with a restart. CheckForUpdatesAsync stops early unless the app is a Velopack install and
 * the optional callback permits self-update; it then records NewVersion and downloads.
 * UpdateAvailable turns true only once that download completes, so it marks a package ready to
 * apply. ApplyAndRestart builds its own manager on the same feed. Both methods log exceptions
 * rather than throw them.
 */
using Velopack;
using Velopack.Sources;

namespace Sender.Desktop;

public class UpdateService
{
    private readonly FileLoggerService _logger;
    /// <summary>
    /// Null means no permission check; only an explicit false blocks updating.
    /// </summary>
    private readonly Func<bool>? _canSelfUpdate;

    /// <summary>
    /// Both methods build their own UpdateManager against this same feed, so the two must stay in
    /// step. SENDER_UPDATE_URL, when set, points it at another feed.
    /// </summary>
    private static string UpdateUrl =>
        Environment.GetEnvironmentVariable("SENDER_UPDATE_URL") ?? "https://api.solvovo.com/releases/sender";

    public bool UpdateAvailable { get; private set; }
    public string? NewVersion { get; private set; }

    public UpdateService(FileLoggerService logger, Func<bool>? canSelfUpdate = null)
    {
        _logger = logger;
        _canSelfUpdate = canSelfUpdate;
    }

    public async Task CheckForUpdatesAsync()
    {
        try
        {
            var mgr = new UpdateManager(new SimpleWebSource(UpdateUrl, null, 30));
            if (!mgr.IsInstalled)
            {
                _logger.Info("Update", "App is not installed via Velopack (dev mode) — skipping update check");
                return;
            }
            // A null callback yields null, not false, so the check proceeds.
            if (_canSelfUpdate?.Invoke() == false)
            {
                _logger.Info("Update", "This user can't replace the installed app; updates come from IT");
                return;
            }
            _logger.Info("Update", "Checking for updates...");

            var update = await mgr.CheckForUpdatesAsync();
            if (update == null)
            {
                _logger.Info("Update", "App is up to date");
                return;
            }

            // Set before downloading, so a failed download leaves NewVersion filled while
            // UpdateAvailable stays false.
            NewVersion = update.TargetFullRelease.Version.ToString();
            _logger.Info("Update", $"Update available: v{NewVersion}");

            _logger.Info("Update", "Downloading update...");
            await mgr.DownloadUpdatesAsync(update);
            UpdateAvailable = true;
            _logger.Info("Update", "Update downloaded — will apply on next restart");
        }
        catch (Exception ex)
        {
            // Failures are logged only; the properties keep whatever values they had reached.
            _logger.Warn("Update", $"Update check failed: {ex.Message}");
        }
    }

    public void ApplyAndRestart()
    {
        try
        {
            var mgr = new UpdateManager(new SimpleWebSource(UpdateUrl, null, 30));
            if (!mgr.IsInstalled) return;
            _logger.Info("Update", "Applying update and restarting...");
            // Passing null applies the update already downloaded locally, then restarts the app.
            mgr.ApplyUpdatesAndRestart(null);
        }
        catch (Exception ex)
        {
            _logger.Error("Update", "Failed to apply update", ex);
        }
    }
}
