/*
 * Builds and uploads a support report. It copies every .log file from the logger's folder into a
 * temporary folder, zips it, and posts the zip as multipart form data. Machine name, OS, runtime
 * version, app version, the streaming service's last encoder and an optional description go along
 * with it. Each outcome returns as a ReportResult with a user-facing message instead of an
 * exception. The finally block deletes whichever temporary zip and folder were created, whichever
 * path the method leaves by.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading.Tasks;

namespace Sender.Desktop;

public class ReportService
{
    private FileLoggerService _logger;
    private StreamingService _streamingService;

    public ReportService(FileLoggerService logger, StreamingService streamingService)
    {
        _logger = logger;
        _streamingService = streamingService;
    }

    public async Task<ReportResult> SubmitAsync(string? description = null)
    {
        string? tempZip = null;
        string? tempDir = null;

        try
        {
            var logDir = _logger.LogDirectory;
            // This early return happens before any temporary path is set, so the finally block has
            // nothing to delete.
            if (!Directory.Exists(logDir) || Directory.GetFiles(logDir, "*.log").Length == 0)
                return new ReportResult(false, "No logs to submit.");

            _logger.Info("Report", "Preparing report submission...");

            // Zip logs
            tempZip = Path.Combine(Path.GetTempPath(), $"solvovo-report-{Guid.NewGuid():N}.zip");
            // The zip path sits beside this folder rather than inside it, so the archive built
            // from the folder cannot try to include itself.
            tempDir = Path.Combine(Path.GetTempPath(), $"solvovo-logs-{Guid.NewGuid():N}");
            Directory.CreateDirectory(tempDir);

            // Task.Run moves the synchronous copying and compression off the calling thread.
            await Task.Run(() =>
            {
                foreach (var file in Directory.GetFiles(logDir, "*.log"))
                {
                    // Log files stay open for appending while the app runs, so they are read with a share that allows writers.
                    using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var destination = File.Create(Path.Combine(tempDir, Path.GetFileName(file)));
                    source.CopyTo(destination);
                }
                // Zipping the copies rather than the log folder means the archive is built from
                // files the logger is not writing to.
                ZipFile.CreateFromDirectory(tempDir, tempZip);
            });

            // Submit as multipart
            using var content = new MultipartFormDataContent();
            content.Add(new StringContent(Environment.MachineName), "machine_name");
            content.Add(new StringContent(Environment.OSVersion.ToString()), "os");
            content.Add(new StringContent(Environment.Version.ToString()), "dotnet_version");
            content.Add(new StringContent(GetAppVersion()), "app_version");
            content.Add(new StringContent("sender"), "source");

            // The encoder the streaming service picked last.
            if (!string.IsNullOrWhiteSpace(_streamingService.LastEncoder))
                content.Add(new StringContent(_streamingService.LastEncoder), "encoder");

            if (!string.IsNullOrWhiteSpace(description))
                content.Add(new StringContent(description), "description");

            // The whole archive is held in memory for the request, so its size grows with the
            // total compressed logs.
            var zipBytes = await File.ReadAllBytesAsync(tempZip);
            var fileContent = new ByteArrayContent(zipBytes);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            content.Add(fileContent, "logs", "logs.zip");

            // A dedicated client with a 30-second timeout is used for the upload and disposed when
            // the method ends.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            var response = await client.PostAsync($"{AppConfig.PortalApiBase}/reports", content);

            if (response.IsSuccessStatusCode)
            {
                _logger.Info("Report", "Report submitted successfully");
                return new ReportResult(true, "Report submitted!");
            }
            else
            {
                // The error body goes only to the log; the user sees just the numeric status code.
                var errBody = await response.Content.ReadAsStringAsync();
                _logger.Warn("Report", $"Submission failed: {response.StatusCode} {errBody}");
                return new ReportResult(false, $"Server error ({(int)response.StatusCode})");
            }
        }
        catch (TaskCanceledException)
        {
            _logger.Warn("Report", "Report submission timed out");
            return new ReportResult(false, "Request timed out — check your connection.");
        }
        catch (Exception ex)
        {
            _logger.Error("Report", "Report submission error", ex);
            return new ReportResult(false, $"Failed: {ex.Message}");
        }
        finally
        {
            // Clean up temp files
            try { if (tempZip != null) File.Delete(tempZip); } catch { /* best effort */ }
            try { if (tempDir != null) Directory.Delete(tempDir, true); } catch { /* best effort */ }
        }
    }

    private static string GetAppVersion()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        // A missing assembly version is reported as "0.0.0" so the form field is never empty.
        return version != null ? version.ToString() : "0.0.0";
    }
}
