using CADHealthMonitor.Core.Detection;
using CADHealthMonitor.Core.Models;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CADHealthMonitor.Core
{
    /// <summary>
    /// Background monitor for proactive error detection
    /// </summary>
    public class BackgroundMonitor : IDisposable
    {
        /// <summary>
        /// Created by Start and only paused by Stop; a later Start disposes it and builds a new
        /// one.
        /// </summary>
        private System.Threading.Timer? _timer;
        private readonly ProductDetector _detector;
        private readonly int _checkIntervalMinutes;
        private bool _isRunning;
        /// <summary>
        /// Stays DateTime.MinValue until the first successful check, which makes the first scan
        /// look back one full interval instead.
        /// </summary>
        private DateTime _lastCheck;
        /// <summary>
        /// How far each log file has been read, so a later check reads only what was written
        /// since.
        /// </summary>
        private readonly Dictionary<string, long> _readPositions = new();
        /// <summary>
        /// One check at a time: the timer's and CheckNowAsync's checks share _lastCheck and
        /// _readPositions.
        /// </summary>
        private readonly object _checkLock = new();

        /// <summary>
        /// Event raised when critical issues are found
        /// </summary>
        public event EventHandler<MonitorAlertEventArgs>? AlertRaised;

        /// <summary>
        /// Event raised when monitoring check completes
        /// </summary>
        public event EventHandler<MonitorCheckEventArgs>? CheckCompleted;

        public BackgroundMonitor(int checkIntervalMinutes = 30)
        {
            _checkIntervalMinutes = checkIntervalMinutes;
            _detector = new ProductDetector();
        }

        /// <summary>
        /// Start background monitoring
        /// </summary>
        public void Start()
        {
            if (_isRunning) return;

            _isRunning = true;
            _timer?.Dispose();
            // The first tick fires one minute after Start, then every interval; an interval of 0
            // minutes makes the period zero, which the timer treats as a single-shot callback.
            _timer = new System.Threading.Timer(
                OnTimerTick,
                null,
                TimeSpan.FromMinutes(1), // First check after 1 minute
                TimeSpan.FromMinutes(_checkIntervalMinutes));

            Logger.Info($"Background monitor started (interval: {_checkIntervalMinutes} min)");
        }

        /// <summary>
        /// Stop background monitoring
        /// </summary>
        public void Stop()
        {
            _isRunning = false;
            _timer?.Change(Timeout.Infinite, Timeout.Infinite);
            Logger.Info("Background monitor stopped");
        }

        /// <summary>
        /// Perform immediate check
        /// </summary>
        public async Task<MonitorCheckResult> CheckNowAsync()
        {
            return await Task.Run(PerformCheck);
        }

        /// <summary>
        /// Is monitoring active
        /// </summary>
        public bool IsRunning => _isRunning;

        #region Private Methods

        /// <summary>
        /// Async void because the timer callback must return void; the try/catch keeps a failed
        /// check from escaping onto the thread pool, where it would crash the process.
        /// </summary>
        private async void OnTimerTick(object? state)
        {
            // Ticks already queued when Stop runs still arrive, so this flag check drops them.
            if (!_isRunning) return;

            try
            {
                var result = await Task.Run(PerformCheck);
                CheckCompleted?.Invoke(this, new MonitorCheckEventArgs
                {
                    CheckTime = DateTime.Now,
                    Result = result
                });
            }
            catch (Exception ex)
            {
                Logger.Error("Background monitor check failed", ex);
            }
        }

        /// <summary>
        /// Runs on a pool thread from both the timer and CheckNowAsync, one check after the
        /// other; AlertRaised is also raised from that pool thread, not the caller's.
        /// </summary>
        private MonitorCheckResult PerformCheck()
        {
            var result = new MonitorCheckResult
            {
                CheckTime = DateTime.Now,
                ProductsChecked = 0,
                NewCriticalIssues = 0,
                NewErrorsFound = 0
            };

            lock (_checkLock)
            try
            {
                var products = _detector.DetectInstalledProducts();
                result.ProductsChecked = products.Count;

                foreach (var product in products)
                {
                    // Only logs returned for a one-unit window are considered; the time filter
                    // below narrows them further.
                    var logs = _detector.GetLogFiles(product, 1);
                    
                    if (!logs.Any()) continue;

                    var sinceTime = _lastCheck == DateTime.MinValue 
                        ? DateTime.Now.AddMinutes(-_checkIntervalMinutes)
                        : _lastCheck;

                    // Uses >= so a file modified exactly at the previous check time is rescanned
                    // rather than missed; only what was written since the last read is scanned,
                    // so lines already reported raise no alerts again.
                    foreach (var log in logs.Where(l => l.ModifiedDate >= sinceTime))
                    {
                        try
                        {
                            // FileShare.ReadWrite lets the file open while the product still holds
                            // it open for writing.
                            using var fs = new System.IO.FileStream(log.FilePath,
                                System.IO.FileMode.Open,
                                System.IO.FileAccess.Read,
                                System.IO.FileShare.ReadWrite);
                            // A file shorter than what was read of it was written anew: read it from
                            // the start.
                            if (_readPositions.TryGetValue(log.FilePath, out var position) && position <= fs.Length)
                                fs.Seek(position, System.IO.SeekOrigin.Begin);
                            using var reader = new System.IO.StreamReader(fs);

                            var content = reader.ReadToEnd();
                            _readPositions[log.FilePath] = fs.Position;
                            // Splitting on '\n' leaves a trailing '\r' on CRLF lines; Trim below
                            // removes it from the alert detail.
                            var lines = content.Split('\n');

                            foreach (var line in lines)
                            {
                                // Upper-casing with the invariant culture makes the keyword match
                                // case-insensitive regardless of the user's locale.
                                var upperLine = line.ToUpperInvariant();

                                // Check for critical errors
                                if (upperLine.Contains("FATAL ERROR") ||
                                    upperLine.Contains("ACCESS VIOLATION") ||
                                    upperLine.Contains("UNHANDLED EXCEPTION"))
                                {
                                    result.NewCriticalIssues++;

                                    AlertRaised?.Invoke(this, new MonitorAlertEventArgs
                                    {
                                        Product = product.DisplayName,
                                        Severity = "Critical",
                                        Message = $"خطأ حرج في {product.DisplayName}",
                                        MessageEn = $"Critical error in {product.DisplayName}",
                                        LogFile = log.FileName,
                                        Detail = line.Trim().Length > 100 
                                            ? line.Trim().Substring(0, 100) + "..." 
                                            : line.Trim()
                                    });
                                }
                                else if (upperLine.Contains("ERROR") || 
                                         upperLine.Contains("CRASH") ||
                                         upperLine.Contains("TERMINATED"))
                                {
                                    result.NewErrorsFound++;
                                }
                            }
                        }
                        catch
                        {
                            // Skip files that can't be read
                        }
                    }
                }

                // Set only after every product was scanned, so a check that throws midway scans
                // the same window again next time. It is the time this check began, so a file
                // written while it ran is scanned next time.
                _lastCheck = result.CheckTime;
                result.Success = true;
            }
            catch (Exception ex)
            {
                Logger.Error("Monitor check error", ex);
                result.Success = false;
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Stop runs first so IsRunning reads false and pending ticks bail out before the timer is
        /// released.
        /// </summary>
        public void Dispose()
        {
            Stop();
            _timer?.Dispose();
        }
    }

    #region Event Args

    public class MonitorAlertEventArgs : EventArgs
    {
        public string Product { get; set; }
        public string Severity { get; set; }
        public string Message { get; set; }
        public string MessageEn { get; set; }
        public string LogFile { get; set; }
        public string Detail { get; set; }
    }

    public class MonitorCheckEventArgs : EventArgs
    {
        public DateTime CheckTime { get; set; }
        public MonitorCheckResult Result { get; set; } = null!;
    }

    public class MonitorCheckResult
    {
        public DateTime CheckTime { get; set; }
        public bool Success { get; set; }
        public int ProductsChecked { get; set; }
        public int NewCriticalIssues { get; set; }
        public int NewErrorsFound { get; set; }
        public string? ErrorMessage { get; set; }

        public bool HasAlerts => NewCriticalIssues > 0;
    }

    #endregion
}
