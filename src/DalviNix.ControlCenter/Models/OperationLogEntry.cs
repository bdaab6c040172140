/*
 * Holds one log message stamped with the local time when it is created, plus that time formatted
 * for display.
 */
namespace DalviNix.ControlCenter.Models;

public sealed class OperationLogEntry
{
    public OperationLogEntry(string message)
    {
        Message = message;
        Timestamp = DateTimeOffset.Now;
    }

    public string Message { get; }

    public DateTimeOffset Timestamp { get; }

    public string TimestampText => Timestamp.ToString("dd.MM.yyyy HH:mm:ss");
}
