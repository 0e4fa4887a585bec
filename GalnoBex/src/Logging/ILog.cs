using System;

namespace GalnoBex.Logging
{
    /// <summary>
    /// An application log entry.
    /// </summary>
    public interface ILog
    {
        string Category { get; }
        string Message { get; }
        DateTime CreatedDate { get; }
        int LogId { get; }
    }

    /// <summary>
    /// Sort columns for LogFilter; each name is a Logs column (Customer* are LogInfos columns).
    /// </summary>
    public enum LogSort
    {
        CreatedDate,
        Category,
        Message,
        LogID,
        CustomerName,
        CustomerID
    }

    /// <summary>
    /// Sort columns for LogInfoFilter; each name is a LogInfos column.
    /// </summary>
    public enum LogInfoSort
    {
        Start,
        CustomerID,
        CustomerName,
        MachineName,
        Version,
        AppName,
        AppLocation,
        OSVersion,
        OSUser
    }
}
