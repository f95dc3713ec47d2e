/*
 * Writes timestamped log lines both to a per-day file under the local application data folder and
 * to the console. The constructor creates the folder, opens the day's file for appending, prunes
 * older files, then logs a session header. Info, Warn and Error all go through Write, which
 * serializes file writes under one lock. Dispose writes a closing line before the writer is
 * closed.
 */
using System;
using System.IO;
using System.Linq;

namespace Sender.Desktop;

public class FileLoggerService : IDisposable
{
    private readonly StreamWriter _writer;
    private readonly object _lock = new();
    private const int MaxLogFiles = 7;

    public string LogDirectory { get; }
    public string LogFilePath { get; }

    public FileLoggerService()
    {
        LogDirectory = PickLogDirectory();
        Directory.CreateDirectory(LogDirectory);

        // The date is fixed once here, so a session that runs past midnight keeps appending to the
        // file named for the day it started.
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        LogFilePath = Path.Combine(LogDirectory, $"solvovo-{today}.log");

        // Appending lets several sessions on the same day share one file. AutoFlush puts each line
        // on disk without waiting for Dispose.
        _writer = new StreamWriter(LogFilePath, append: true) { AutoFlush = true };
        CleanOldLogs();

        Info("Logger", $"Session started — log file: {LogFilePath}");
        Info("Logger", $"OS: {Environment.OSVersion}, .NET: {Environment.Version}, Machine: {Environment.MachineName}");
    }

    public void Info(string source, string message) => Write("INFO", source, message);
    public void Warn(string source, string message) => Write("WARN", source, message);
    public void Error(string source, string message, Exception? ex = null)
    {
        Write("ERROR", source, message);
        if (ex != null) Write("ERROR", source, ex.ToString());
    }

    private void Write(string level, string source, string message)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] [{source}] {message}";

        // Only the shared writer is locked; the console echo below runs outside the lock.
        lock (_lock)
        {
            try { _writer.WriteLine(line); } catch { /* best effort */ }
        }

        Console.WriteLine(line);
    }

    private static string PickLogDirectory()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolvoVo", "logs");
    }

    private void CleanOldLogs()
    {
        try
        {
            // Names embed a yyyy-MM-dd date, so a descending sort puts the newest first. With nine
            // files, Skip leaves the two oldest days to delete.
            var files = Directory.GetFiles(LogDirectory, "solvovo-*.log")
                .OrderByDescending(f => f)
                .Skip(MaxLogFiles);

            foreach (var file in files.ToArray())
            {
                try { File.Delete(file); } catch { /* best effort */ }
            }
        }
        catch { /* best effort */ }
    }

    public void Dispose()
    {
        Info("Logger", "Session ended");
        _writer.Dispose();
    }
}
