/*
 * A single log record with an id, a category, a message and its creation time.
 */
using System;

namespace Renronia.Logging
{
    public interface ILog
    {
        int LogId { get; set; }
        string Category { get; set; }
        string Message { get; set; }
        DateTime CreatedDate { get; set; }
    }
}
