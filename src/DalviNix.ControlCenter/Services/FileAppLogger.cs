/*
 * Appends tab-separated lines (UTC timestamp, level, operation, message) to the current day's log
 * file, masking license-key-like text and long hex strings first. Every public method funnels into
 * Write.
 */
using System.Text.RegularExpressions;

namespace DalviNix.ControlCenter.Services;

public sealed class FileAppLogger : IAppLogger
{
    private readonly ControlCenterPaths _paths;
    private readonly object _gate = new();

    public FileAppLogger(ControlCenterPaths paths)
    {
        _paths = paths;
    }

    public void LogInfo(string operation, string message)
    {
        Write("INFO", operation, message);
    }

    public void LogWarning(string operation, string message)
    {
        Write("WARN", operation, message);
    }

    public void LogError(string operation, Exception exception)
    {
        Write("ERROR", operation, $"{exception.GetType().Name}: {exception.Message}{Environment.NewLine}{exception.StackTrace}");
    }

    public void LogError(string operation, string message)
    {
        Write("ERROR", operation, message);
    }

    private void Write(string level, string operation, string message)
    {
        var redacted = Redact(message);
        var line = $"{DateTimeOffset.UtcNow:O}\t{level}\t{operation}\t{redacted}{Environment.NewLine}";
        // The lock serializes appends from threads sharing this instance; separate instances or
        // processes are not coordinated.
        lock (_gate)
        {
            File.AppendAllText(_paths.CurrentLogFilePath, line);
        }
    }

    private static string Redact(string message)
    {
        // Masks "DRADANO-" followed by at least 8 letters, digits or dashes, in any case.
        var result = Regex.Replace(message, @"DRADANO-[A-Z0-9-]{8,}", "DRADANO-[redacted]", RegexOptions.IgnoreCase);
        // Masks hex runs of 48 or more characters, which includes 64-character SHA-256 device IDs.
        return Regex.Replace(result, @"\b[A-Fa-f0-9]{48,}\b", "[redacted-token]");
    }
}
