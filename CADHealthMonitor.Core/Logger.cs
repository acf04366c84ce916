using System;
using System.IO;
using System.Text;

namespace CADHealthMonitor.Core
{
    /// <summary>
    /// Simple file-based logger for debugging and error tracking
    /// </summary>
    public static class Logger
    {
        private static readonly object _lock = new();
        private static string? _logPath;
        private static bool _isInitialized;

        /// <summary>
        /// Initialize the logger with the default log directory
        /// </summary>
        public static void Initialize()
        {
            // The flag check is outside any lock, so two threads logging first at once can both
            // initialise; that only repeats the startup lines.
            if (_isInitialized) return;

            try
            {
                var logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CADHealthMonitor",
                    "Logs"
                );

                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }

                // Create log file with date
                var logFileName = $"NORRANEX_{DateTime.Now:yyyy-MM-dd}.log";
                _logPath = Path.Combine(logDir, logFileName);
                // Set before the startup Info calls, otherwise WriteLog would call Initialize
                // again and recurse.
                _isInitialized = true;

                // Cleanup old logs (keep last 14 days)
                CleanupOldLogs(logDir, 14);

                Info("=== CAD Health Monitor Started ===");
                Info($"Log file: {_logPath}");
            }
            catch
            {
                // Silently fail - logging should never crash the app
                _logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NORRANEX.log");
                _isInitialized = true;
            }
        }

        private static void CleanupOldLogs(string logDir, int maxAgeDays)
        {
            try
            {
                var cutoffDate = DateTime.Now.AddDays(-maxAgeDays);
                // Only the dated NORRANEX_ files are aged out; CRASH_ files written by Critical
                // are never removed here.
                var files = Directory.GetFiles(logDir, "NORRANEX_*.log");

                foreach (var file in files)
                {
                    var fileInfo = new FileInfo(file);
                    if (fileInfo.LastWriteTime < cutoffDate)
                    {
                        try { fileInfo.Delete(); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Log an informational message
        /// </summary>
        public static void Info(string message)
        {
            WriteLog("INFO", message);
        }

        /// <summary>
        /// Log a warning message
        /// </summary>
        public static void Warning(string message)
        {
            WriteLog("WARN", message);
        }

        /// <summary>
        /// Log an error message
        /// </summary>
        public static void Error(string message)
        {
            WriteLog("ERROR", message);
        }

        /// <summary>
        /// Log an error with exception details
        /// </summary>
        public static void Error(string message, Exception ex)
        {
            var sb = new StringBuilder();
            sb.AppendLine(message);
            sb.AppendLine($"Exception: {ex.GetType().Name}");
            sb.AppendLine($"Message: {ex.Message}");
            sb.AppendLine($"StackTrace: {ex.StackTrace}");
            if (ex.InnerException != null)
            {
                sb.AppendLine($"Inner Exception: {ex.InnerException.Message}");
            }
            WriteLog("ERROR", sb.ToString());
        }

        /// <summary>
        /// Log a critical error (shows in log with special marker)
        /// </summary>
        public static void Critical(string message, Exception? ex = null)
        {
            if (ex != null)
            {
                // With an exception, the main log entry is tagged ERROR rather than CRITICAL.
                Error(message, ex);
            }
            else
            {
                WriteLog("CRITICAL", message);
            }

            // Also write to a separate crash log for critical errors
            try
            {
                // If _logPath is null the directory is "", so the crash file lands in the current
                // working directory.
                var crashPath = Path.Combine(
                    Path.GetDirectoryName(_logPath) ?? "",
                    $"CRASH_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.log"
                );

                var sb = new StringBuilder();
                sb.AppendLine($"=== CRASH REPORT ===");
                sb.AppendLine($"Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine($"Message: {message}");
                if (ex != null)
                {
                    sb.AppendLine($"Exception: {ex.GetType().FullName}");
                    sb.AppendLine($"Error: {ex.Message}");
                    sb.AppendLine($"StackTrace:\n{ex.StackTrace}");
                }

                File.WriteAllText(crashPath, sb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Start a new operation log section
        /// </summary>
        public static void StartOperation(string operation)
        {
            WriteLog("START", $">>> {operation}");
        }

        /// <summary>
        /// End an operation log section
        /// </summary>
        public static void EndOperation(string operation, bool success = true)
        {
            var status = success ? "SUCCESS" : "FAILED";
            WriteLog("END", $"<<< {operation} [{status}]");
        }

        /// <summary>
        /// Get the current log file path
        /// </summary>
        public static string? GetLogPath() => _logPath;

        /// <summary>
        /// Get log directory path
        /// </summary>
        public static string? GetLogDirectory() => Path.GetDirectoryName(_logPath);

        #region Private Methods

        private static void WriteLog(string level, string message)
        {
            // Any first log call initialises lazily, so callers need not call Initialize.
            if (!_isInitialized)
            {
                Initialize();
            }

            try
            {
                lock (_lock)
                {
                    var timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
                    // Level is left-aligned and padded to 8 characters, e.g. "[14:05:09.123] [WARN
                    // ] message".
                    var logLine = $"[{timestamp}] [{level,-8}] {message}";

                    File.AppendAllText(_logPath!, logLine + Environment.NewLine);
                }
            }
            catch
            {
                // Silently fail
            }
        }

        #endregion
    }
}
