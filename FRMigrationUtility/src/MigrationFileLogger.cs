/*
 * Writes timestamped diagnostic lines for one migration session to its own file in a logs folder
 * under the common application data directory. The constructor opens the file and writes a start
 * banner. Log, LogError and LogProgress append lines under a shared lock, and Dispose writes an
 * end banner and closes the writer. If the file cannot be opened, the writer stays null and every
 * call returns without writing, so logging never throws into the migration.
 */
using System;
using System.IO;

namespace FRMigrationUtility;

/// <summary>
/// Logger that writes migration diagnostics to a timestamped log file
/// </summary>
public class MigrationFileLogger : IDisposable
{
    private static readonly string LogFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), 
        "Alravik", 
        "VisualCasino8", 
        "logs");
    
    private readonly string _logFilePath;
    private readonly StreamWriter? _writer;
    private bool _disposed;
    /// <summary>
    /// Serializes writes so lines from concurrent callers do not interleave; Dispose takes it too,
    /// so closing waits for a write in progress.
    /// </summary>
    private readonly object _lockObject = new object();
    
    public MigrationFileLogger()
    {
        string timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        // Names have one-second resolution; because the writer opens with append: true, a second
        // logger created in the same second adds to the same file instead of replacing it.
        string filename = $"Migration{timestamp}.log";
        
        try
        {
            if (!Directory.Exists(LogFolder))
            {
                Directory.CreateDirectory(LogFolder);
            }
            
            _logFilePath = Path.Combine(LogFolder, filename);
            // AutoFlush pushes each line out immediately, so the log is complete up to the last
            // call even if Dispose is never reached.
            _writer = new StreamWriter(_logFilePath, append: true) { AutoFlush = true };
            
            WriteLine("=".PadRight(80, '='));
            WriteLine($"FR Migration Utility - Session Started: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            WriteLine("=".PadRight(80, '='));
        }
        catch (Exception)
        {
            // Fail silently - don't interrupt migration
        }
    }
    
    public void Log(string message, string? category = null)
    {
        if (_disposed || _writer == null)
        {
            return;
        }
        
        try
        {
            lock (_lockObject)
            {
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                string prefix = string.IsNullOrEmpty(category) ? "" : $"[{category}] ";
                _writer.WriteLine($"{timestamp} {prefix}{message}");
            }
        }
        catch
        {
            // Fail silently
        }
    }
    
    public void LogError(string message, Exception? exception = null)
    {
        // Every line carries the ERROR category, so the first reads "[ERROR] ERROR: message".
        // Type, message and stack-trace lines follow when an exception is given.
        Log($"ERROR: {message}", "ERROR");
        if (exception != null)
        {
            Log($"Exception: {exception.GetType().Name}: {exception.Message}", "ERROR");
            if (!string.IsNullOrEmpty(exception.StackTrace))
            {
                Log($"Stack Trace: {exception.StackTrace}", "ERROR");
            }
        }
    }
    
    /// <summary>
    /// Logs a progress summary
    /// </summary>
    public void LogProgress(int processed, int total, int success, int failed, string? currentAction = null)
    {
        // For example, (10, 50, 8, 2, "Copying") logs "[PROGRESS] Progress: 10/50 processed, 8
        // succeeded, 2 failed | Copying".
        string message = $"Progress: {processed}/{total} processed, {success} succeeded, {failed} failed";
        if (!string.IsNullOrEmpty(currentAction))
        {
            message += $" | {currentAction}";
        }
        Log(message, "PROGRESS");
    }
    
    /// <summary>
    /// Writes a raw line with no timestamp or category; the constructor uses it for the start
    /// banner.
    /// </summary>
    private void WriteLine(string line)
    {
        if (_disposed || _writer == null)
        {
            return;
        }
        
        try
        {
            lock (_lockObject)
            {
                _writer.WriteLine(line);
            }
        }
        catch
        {
            // Fail silently
        }
    }
    
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        
        // Set first so a repeated Dispose returns at once and later Log calls stop writing.
        _disposed = true;
        
        try
        {
            lock (_lockObject)
            {
                if (_writer != null)
                {
                    _writer.WriteLine("=".PadRight(80, '='));
                    _writer.WriteLine($"FR Migration Utility - Session Ended: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                    _writer.WriteLine("=".PadRight(80, '='));
                    _writer.Flush();
                    _writer.Close();
                    _writer.Dispose();
                }
            }
        }
        catch
        {
            // Fail silently
        }
    }
}
