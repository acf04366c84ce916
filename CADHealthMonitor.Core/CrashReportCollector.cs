/*
 * Writes exception reports and error events as indented JSON files in a per-user folder, reads
 * them back newest first for listing, summary counts and a single-file export, and prunes old
 * files whenever the folder is set up. The two capture methods set the folder up lazily through
 * Initialize, but GetRecentReports, ExportAllReports and GetSummary do not, so they return an
 * empty list or null until Initialize or a capture has run. Both kinds of report share one folder
 * and one JSON shape, so every reader sees them mixed together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CADHealthMonitor.Core
{
    /// <summary>
    /// Collects and manages crash reports for debugging
    /// </summary>
    public static class CrashReportCollector
    {
        /// <summary>
        /// Held only around the file writes of the two capture methods; reading, export and cleanup
        /// run without it.
        /// </summary>
        private static readonly object _lock = new();
        /// <summary>
        /// Stays null if building the path throws in Initialize; set but pointing at no folder if
        /// only the directory creation fails, which is why readers also check Directory.Exists.
        /// </summary>
        private static string? _reportsDir;
        /// <summary>
        /// Caps how many files cleanup keeps and also how many reports export and summary read, so
        /// those never see more than the 50 newest.
        /// </summary>
        private static readonly int MaxReportsToKeep = 50;
        /// <summary>
        /// Files last written more than this many days ago are deleted by cleanup.
        /// </summary>
        private static readonly int MaxAgeDays = 30;

        /// <summary>
        /// Initialize crash report directory
        /// </summary>
        public static void Initialize()
        {
            try
            {
                // Each call to Initialize rebuilds the path and runs cleanup again.
                _reportsDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CADHealthMonitor",
                    "CrashReports"
                );

                if (!Directory.Exists(_reportsDir))
                {
                    Directory.CreateDirectory(_reportsDir);
                }

                // Cleanup old reports
                CleanupOldReports();
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to initialize CrashReportCollector", ex);
            }
        }

        /// <summary>
        /// Capture a crash report from an exception
        /// </summary>
        public static string? CaptureCrashReport(
            Exception exception,
            string? context = null,
            string? analysisProduct = null,
            Dictionary<string, string>? additionalData = null)
        {
            // The first capture sets up the folder, so its cleanup runs before that report is
            // written.
            if (_reportsDir == null)
            {
                Initialize();
            }

            try
            {
                // The Id is the first 12 characters of the dashless GUID, uppercased; only one
                // level of inner exception is kept, and without its Source.
                var report = new CrashReport
                {
                    Id = Guid.NewGuid().ToString("N")[..12].ToUpper(),
                    Timestamp = DateTime.Now,
                    AppVersion = GetAppVersion(),
                    Error = new ErrorInfo
                    {
                        Type = exception.GetType().FullName,
                        Message = exception.Message,
                        StackTrace = exception.StackTrace,
                        Source = exception.Source,
                        InnerError = exception.InnerException != null ? new ErrorInfo
                        {
                            Type = exception.InnerException.GetType().FullName,
                            Message = exception.InnerException.Message,
                            StackTrace = exception.InnerException.StackTrace
                        } : null
                    },
                    Context = context ?? "Unknown",
                    AnalysisProduct = analysisProduct,
                    System = CaptureSystemInfo(),
                    AdditionalData = additionalData ?? new Dictionary<string, string>()
                };

                // The second-resolution timestamp alone could repeat, so the Id is appended to
                // keep two reports from the same second apart.
                var fileName = $"crash_{report.Timestamp:yyyyMMdd_HHmmss}_{report.Id}.json";
                var filePath = Path.Combine(_reportsDir!, fileName);

                // WhenWritingNull leaves out fields such as InnerError, AnalysisProduct and Source
                // when they are null.
                var json = JsonSerializer.Serialize(report, new JsonSerializerOptions
                {
                    WriteIndented = true,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                });

                lock (_lock)
                {
                    File.WriteAllText(filePath, json, Encoding.UTF8);
                }

                Logger.Info($"Crash report saved: {report.Id}");
                return report.Id;
            }
            catch (Exception ex)
            {
                // Null tells the caller no report Id exists because nothing was written.
                Logger.Error("Failed to save crash report", ex);
                return null;
            }
        }

        /// <summary>
        /// Capture error without exception
        /// </summary>
        public static void CaptureErrorEvent(string errorMessage, string severity, string? context = null)
        {
            if (_reportsDir == null)
            {
                Initialize();
            }

            try
            {
                // Error events get an 8-character Id and carry their severity in AdditionalData;
                // any failure here is dropped without a log entry, unlike CaptureCrashReport.
                var report = new CrashReport
                {
                    Id = Guid.NewGuid().ToString("N")[..8].ToUpper(),
                    Timestamp = DateTime.Now,
                    AppVersion = GetAppVersion(),
                    Error = new ErrorInfo
                    {
                        Type = "ErrorEvent",
                        Message = errorMessage
                    },
                    Context = context ?? "Unknown",
                    System = CaptureSystemInfo(),
                    AdditionalData = new Dictionary<string, string> { ["Severity"] = severity }
                };

                // The error_ prefix still matches the *.json pattern, so these files are listed,
                // exported, summarised and pruned together with crash reports.
                var fileName = $"error_{report.Timestamp:yyyyMMdd_HHmmss}_{report.Id}.json";
                var filePath = Path.Combine(_reportsDir!, fileName);

                var json = JsonSerializer.Serialize(report, new JsonSerializerOptions
                {
                    WriteIndented = true,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                });

                lock (_lock)
                {
                    File.WriteAllText(filePath, json, Encoding.UTF8);
                }
            }
            catch { }
        }

        /// <summary>
        /// Get recent crash reports
        /// </summary>
        public static List<CrashReport> GetRecentReports(int count = 10)
        {
            // No lazy Initialize here, so before any capture or explicit Initialize this returns
            // an empty list.
            if (_reportsDir == null || !Directory.Exists(_reportsDir))
            {
                return new List<CrashReport>();
            }

            try
            {
                // Files are sorted by last write time and cut to count before parsing, so
                // unreadable files still use up the limit: with count 10 and 2 bad files among the
                // newest 10, only 8 reports come back.
                return Directory.GetFiles(_reportsDir, "*.json")
                    .OrderByDescending(f => File.GetLastWriteTime(f))
                    .Take(count)
                    .Select(f =>
                    {
                        try
                        {
                            var json = File.ReadAllText(f);
                            return JsonSerializer.Deserialize<CrashReport>(json);
                        }
                        catch
                        {
                            return null;
                        }
                    })
                    .Where(r => r != null)
                    .ToList()!;
            }
            catch
            {
                return new List<CrashReport>();
            }
        }

        /// <summary>
        /// Export all crash reports to a single file for sharing
        /// </summary>
        public static string? ExportAllReports(string? outputPath = null)
        {
            if (_reportsDir == null || !Directory.Exists(_reportsDir))
            {
                return null;
            }

            try
            {
                // Returns null both when there is nothing to export and when writing fails.
                var reports = GetRecentReports(MaxReportsToKeep);
                if (!reports.Any()) return null;

                var summary = new
                {
                    ExportDate = DateTime.Now,
                    TotalReports = reports.Count,
                    Reports = reports
                };

                // The default name carries only the day, so a second export on the same day
                // replaces the first file.
                var path = outputPath ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    $"NORRANEX_CrashReports_{DateTime.Now:yyyyMMdd}.json"
                );

                var json = JsonSerializer.Serialize(summary, new JsonSerializerOptions
                {
                    WriteIndented = true,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                });

                File.WriteAllText(path, json, Encoding.UTF8);
                Logger.Info($"Exported {reports.Count} crash reports to {path}");

                return path;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to export crash reports", ex);
                return null;
            }
        }

        /// <summary>
        /// Get crash summary statistics
        /// </summary>
        public static CrashSummary GetSummary()
        {
            // Counts cover at most the 50 newest readable files, error events included, so
            // TotalCrashes is not limited to exceptions.
            var reports = GetRecentReports(MaxReportsToKeep);

            // Reports arrive newest first, so LastCrash is the newest; among error types with
            // equal counts the stable sort keeps the one seen first, which is the type of the
            // newer report; with no reports MostCommonError is "None" and LastCrash is null.
            return new CrashSummary
            {
                TotalCrashes = reports.Count,
                Last24Hours = reports.Count(r => r.Timestamp > DateTime.Now.AddHours(-24)),
                Last7Days = reports.Count(r => r.Timestamp > DateTime.Now.AddDays(-7)),
                MostCommonError = reports
                    .GroupBy(r => r.Error?.Type ?? "Unknown")
                    .OrderByDescending(g => g.Count())
                    .FirstOrDefault()?.Key ?? "None",
                LastCrash = reports.FirstOrDefault()?.Timestamp
            };
        }

        /// <summary>
        /// Get crash reports directory path
        /// </summary>
        public static string? GetReportsDirectory() => _reportsDir;

        #region Private Methods

        /// <summary>
        /// WorkingSet is in bytes and divided with integer arithmetic: 157,286,400 bytes gives 150.
        /// </summary>
        private static SystemInfo CaptureSystemInfo()
        {
            try
            {
                return new SystemInfo
                {
                    OS = Environment.OSVersion.ToString(),
                    Is64Bit = Environment.Is64BitOperatingSystem,
                    DotNetVersion = Environment.Version.ToString(),
                    MachineName = Environment.MachineName,
                    ProcessorCount = Environment.ProcessorCount,
                    WorkingSetMB = (int)(Environment.WorkingSet / 1024 / 1024),
                    UserName = Environment.UserName
                };
            }
            catch
            {
                return new SystemInfo { OS = "Unknown" };
            }
        }

        /// <summary>
        /// Falls back to "1.0.0" when there is no entry assembly or it has no version.
        /// </summary>
        private static string GetAppVersion()
        {
            try
            {
                var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
                return version?.ToString() ?? "1.0.0";
            }
            catch
            {
                return "1.0.0";
            }
        }

        /// <summary>
        /// The list is built once, newest first, and not rebuilt after the age pass: with 60 files
        /// of which the 5 oldest are past 30 days, the age pass deletes those 5 and the count pass
        /// goes over positions 51 to 60, so 50 remain; each delete failure is ignored.
        /// </summary>
        private static void CleanupOldReports()
        {
            try
            {
                var files = Directory.GetFiles(_reportsDir!, "*.json")
                    .Select(f => new FileInfo(f))
                    .OrderByDescending(f => f.LastWriteTime)
                    .ToList();

                // Remove old files
                foreach (var file in files.Where(f => f.LastWriteTime < DateTime.Now.AddDays(-MaxAgeDays)))
                {
                    try { file.Delete(); } catch { }
                }

                // Keep only max reports
                foreach (var file in files.Skip(MaxReportsToKeep))
                {
                    try { file.Delete(); } catch { }
                }
            }
            catch { }
        }

        #endregion
    }

    #region Data Models

    /// <summary>
    /// Error and System are nullable so files lacking them still deserialize, and readers such as
    /// GetSummary guard with ?. on Error.
    /// </summary>
    public class CrashReport
    {
        public string Id { get; set; }
        public DateTime Timestamp { get; set; }
        public string AppVersion { get; set; }
        public ErrorInfo? Error { get; set; }
        public string Context { get; set; }
        public string? AnalysisProduct { get; set; }
        public SystemInfo? System { get; set; }
        public Dictionary<string, string>? AdditionalData { get; set; }
    }

    /// <summary>
    /// InnerError nests the same shape, but capture fills it only one level deep.
    /// </summary>
    public class ErrorInfo
    {
        public string? Type { get; set; }
        public string Message { get; set; }
        public string? StackTrace { get; set; }
        public string? Source { get; set; }
        public ErrorInfo? InnerError { get; set; }
    }

    public class SystemInfo
    {
        public string OS { get; set; }
        public bool Is64Bit { get; set; }
        public string DotNetVersion { get; set; }
        public string MachineName { get; set; }
        public int ProcessorCount { get; set; }
        public int WorkingSetMB { get; set; }
        public string UserName { get; set; }
    }

    /// <summary>
    /// Built only by GetSummary from the newest readable reports, not from every file in the
    /// folder.
    /// </summary>
    public class CrashSummary
    {
        public int TotalCrashes { get; set; }
        public int Last24Hours { get; set; }
        public int Last7Days { get; set; }
        public string MostCommonError { get; set; }
        public DateTime? LastCrash { get; set; }
    }

    #endregion
}
