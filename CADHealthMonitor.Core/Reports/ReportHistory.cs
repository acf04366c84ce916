/*
 * Keeps a newest-first list of condensed report snapshots in a JSON file under the user's local
 * application data folder and answers history queries from it. The constructor creates the folder
 * and loads the file once. After that, queries read only the in-memory list, while SaveSnapshot
 * and Clear rewrite the whole file through Save. New snapshots go in at index 0, so GetRecent,
 * CompareLast and GetStats treat list position, not Timestamp, as recency. The list is capped at
 * 100 entries. Errors while reading or writing the file are logged instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using CADHealthMonitor.Core.Models;

namespace CADHealthMonitor.Core.Reports
{
    /// <summary>
    /// Manages diagnostic report history
    /// </summary>
    public class ReportHistory
    {
        private readonly string _historyFilePath;
        /// <summary>
        /// Ordered newest first. Load assigns it on every branch, so it is non-null once the
        /// constructor returns, and SaveSnapshot may swap it for a trimmed copy.
        /// </summary>
        private List<ReportSnapshot> _snapshots;
        /// <summary>
        /// Upper bound on stored snapshots. Trimming keeps the newest 100.
        /// </summary>
        private static readonly int MaxSnapshots = 100;

        public ReportHistory()
        {
            var dataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CADHealthMonitor", "History");
            
            if (!Directory.Exists(dataPath))
            {
                Directory.CreateDirectory(dataPath);
            }

            _historyFilePath = Path.Combine(dataPath, "report_history.json");
            // Load never throws. A missing, unreadable or malformed file starts an empty history;
            // an unreadable or malformed one is logged and kept as a copy before the next Save
            // overwrites it.
            Load();
        }

        /// <summary>
        /// Save a report snapshot to history
        /// </summary>
        public void SaveSnapshot(DiagnosticReport report)
        {
            // A null report is ignored without logging and without touching the file.
            if (report == null) return;

            // TotalIssues below counts DetectedIssues rather than using HealthSummary.TotalIssues.
            // TopIssues takes the first three issues in report order, labelled by the unsuffixed
            // Translation title whatever Current is, or by ProblemId when that translation is
            // null.
            try
            {
                // Missing sections become sentinels rather than nulls: -1 for health, match and
                // confidence scores, "Unknown" for product and status, and 0 for counts. GetStats
                // relies on the -1 to leave unmeasured health out of the average.
                var snapshot = new ReportSnapshot
                {
                    ReportId = report.ReportId,
                    Timestamp = report.GeneratedAt,
                    Product = report.ProductInfo?.Product.ToString() ?? "Unknown",
                    ProductVersion = report.ProductInfo?.Version ?? "",
                    HealthScore = report.HealthSummary?.HealthScore ?? -1,
                    Status = report.HealthSummary?.Status.ToString() ?? "Unknown",
                    CriticalCount = report.HealthSummary?.CriticalCount ?? 0,
                    HighCount = report.HealthSummary?.HighCount ?? 0,
                    MediumCount = report.HealthSummary?.MediumCount ?? 0,
                    TotalIssues = report.DetectedIssues?.Count ?? 0,
                    MatchScore = report.MatchAnalysis?.MatchScore ?? -1,
                    ConfidenceScore = report.Confidence?.Score ?? -1,
                    UserDescription = TruncateText(report.UserDescription?.RawText, 100),
                    TopIssues = report.DetectedIssues?
                        .Take(3)
                        .Select(i => i.Translation?.Title ?? i.ProblemId)
                        .ToList() ?? new List<string>(),
                    LogFilesAnalyzed = report.LogFilesAnalyzed
                };

                // Inserting at the front keeps the list newest first, which every query below
                // depends on.
                _snapshots.Insert(0, snapshot);

                // Trim old snapshots
                if (_snapshots.Count > MaxSnapshots)
                {
                    // Take keeps the front of the list, which holds the newest entries. After the
                    // 101st insert, the oldest entry falls off.
                    _snapshots = _snapshots.Take(MaxSnapshots).ToList();
                }

                // Rewrites the entire file, not just the new entry.
                Save();
                Logger.Info($"Report snapshot saved: {snapshot.ReportId} (Score: {snapshot.HealthScore})");
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to save report snapshot", ex);
            }
        }

        /// <summary>
        /// Get recent reports
        /// </summary>
        public List<ReportSnapshot> GetRecent(int count = 10)
        {
            // Newest first. A count of zero or less yields an empty list, and a count above the
            // total returns everything.
            return _snapshots.Take(count).ToList();
        }

        /// <summary>
        /// Get reports for a specific product
        /// </summary>
        public List<ReportSnapshot> GetByProduct(string product, int count = 20)
        {
            // Compares case-insensitively against the stored product text, so "revit" finds
            // snapshots saved as "Revit". Snapshots saved without a product match only "Unknown".
            return _snapshots
                .Where(s => s.Product.Equals(product, StringComparison.OrdinalIgnoreCase))
                .Take(count)
                .ToList();
        }

        /// <summary>
        /// Compare current report with previous report
        /// </summary>
        public TrendAnalysis? CompareLast(string product)
        {
            // Takes the two newest snapshots for this product. Reports for other products in
            // between are skipped, so "previous" means the previous one for the same product.
            var recent = GetByProduct(product, 2);
            // A non-null result comes back even without two reports. Callers should test
            // HasPrevious rather than null.
            if (recent.Count < 2) return new TrendAnalysis
            {
                HasPrevious = false,
                Message = "لا يوجد تقرير سابق للمقارنة",
                MessageEn = "No previous report to compare"
            };

            var current = recent[0];
            var previous = recent[1];

            // Positive means the newest score is higher; for example, 72 now against 60 before
            // gives 12.
            var scoreDiff = current.HealthScore - previous.HealthScore;
            var issuesDiff = current.TotalIssues - previous.TotalIssues;

            // Thresholds are strict. A change of 12 is StrongImprovement, exactly 10 is only
            // Improvement, and -5 is Decline. Exactly -10 is already StrongDecline, because -10 >
            // -10 is false. GenerateTrendMessage uses the same cut points, so the text agrees with
            // Trend.
            return new TrendAnalysis
            {
                HasPrevious = true,
                PreviousScore = previous.HealthScore,
                CurrentScore = current.HealthScore,
                ScoreChange = scoreDiff,
                PreviousIssues = previous.TotalIssues,
                CurrentIssues = current.TotalIssues,
                IssuesChange = issuesDiff,
                PreviousDate = previous.Timestamp,
                Trend = scoreDiff > 10 ? TrendDirection.StrongImprovement :
                        scoreDiff > 0 ? TrendDirection.Improvement :
                        scoreDiff == 0 ? TrendDirection.Stable :
                        scoreDiff > -10 ? TrendDirection.Decline :
                        TrendDirection.StrongDecline,
                Message = GenerateTrendMessage(scoreDiff, issuesDiff, "ar"),
                MessageEn = GenerateTrendMessage(scoreDiff, issuesDiff, "en")
            };
        }

        /// <summary>
        /// Get statistics
        /// </summary>
        public HistoryStats GetStats()
        {
            // AverageScore skips the -1 sentinel and truncates toward zero, so 70, 75 and -1 give
            // 72. With the list newest first, LastOrDefault is the oldest report and
            // FirstOrDefault the newest. GroupBy keeps first-appearance order and
            // OrderByDescending is stable, so a tie in product counts goes to the product whose
            // latest report is most recent. An empty history gives zeros, "None" and null dates.
            return new HistoryStats
            {
                TotalReports = _snapshots.Count,
                AverageScore = _snapshots.Any(s => s.HealthScore >= 0) 
                    ? (int)_snapshots.Where(s => s.HealthScore >= 0).Average(s => s.HealthScore) 
                    : 0,
                BestScore = _snapshots.Any() ? _snapshots.Max(s => s.HealthScore) : 0,
                WorstScore = _snapshots.Any() ? _snapshots.Min(s => s.HealthScore) : 0,
                MostAnalyzedProduct = _snapshots
                    .GroupBy(s => s.Product)
                    .OrderByDescending(g => g.Count())
                    .FirstOrDefault()?.Key ?? "None",
                FirstReport = _snapshots.LastOrDefault()?.Timestamp,
                LastReport = _snapshots.FirstOrDefault()?.Timestamp
            };
        }

        /// <summary>
        /// Clear all history
        /// </summary>
        public void Clear()
        {
            // Empties memory and overwrites the file with an empty JSON array. No copy of the old
            // history is kept.
            _snapshots.Clear();
            Save();
        }

        #region Private Methods

        private void Load()
        {
            try
            {
                // A missing file is the normal first-run case and is not logged.
                if (File.Exists(_historyFilePath))
                {
                    var json = File.ReadAllText(_historyFilePath);
                    // A file holding JSON null deserializes to null and is replaced by an empty
                    // list. Default options match property names case-sensitively, which fits the
                    // names Save writes.
                    _snapshots = JsonSerializer.Deserialize<List<ReportSnapshot>>(json) ?? new List<ReportSnapshot>();
                }
                else
                {
                    _snapshots = new List<ReportSnapshot>();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to load report history", ex);
                // The copy overwrites any earlier backup on each failed load. Any copy error,
                // including a missing source, is ignored so Load still finishes with a usable
                // list.
                try { File.Copy(_historyFilePath, _historyFilePath + ".bak", true); } catch { }
                _snapshots = new List<ReportSnapshot>();
            }
        }

        private void Save()
        {
            try
            {
                // Indented output with default property naming, which is what Load reads back.
                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(_snapshots, options);
                // Replaces the file contents in one call. On failure the error is logged and the
                // in-memory list stays as it was.
                File.WriteAllText(_historyFilePath, json);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to save report history", ex);
            }
        }

        private string? TruncateText(string? text, int maxLength)
        {
            // Null and empty both give null, so a snapshot stores no description rather than an
            // empty string. Longer text keeps the first maxLength characters plus "...", so 150
            // characters become 103.
            if (string.IsNullOrEmpty(text)) return null;
            return text.Length <= maxLength ? text : text.Substring(0, maxLength) + "...";
        }

        private string GenerateTrendMessage(int scoreDiff, int issuesDiff, string lang)
        {
            // Any code other than "ar" gets the English text. The cut points match the Trend
            // choice in CompareLast: above 10, above 0, exactly 0, above -10, and otherwise.
            if (lang == "ar")
            {
                return scoreDiff switch
                {
                    > 10 => $"📈 تحسن كبير! النقاط ارتفعت {scoreDiff}+",
                    > 0 => $"📈 تحسن طفيف، النقاط ارتفعت {scoreDiff}+",
                    0 => "➡️ مستقر، لا تغيير في النقاط",
                    > -10 => $"📉 انخفاض طفيف، النقاط نزلت {Math.Abs(scoreDiff)}-",
                    _ => $"📉 تراجع ملحوظ! النقاط نزلت {Math.Abs(scoreDiff)}-"
                };
            }
            else
            {
                return scoreDiff switch
                {
                    > 10 => $"📈 Strong improvement! Score increased by {scoreDiff}",
                    > 0 => $"📈 Slight improvement, score up by {scoreDiff}",
                    0 => "➡️ Stable, no score change",
                    > -10 => $"📉 Slight decline, score down by {Math.Abs(scoreDiff)}",
                    _ => $"📉 Notable decline! Score down by {Math.Abs(scoreDiff)}"
                };
            }
        }

        #endregion
    }

    /// <summary>
    /// Flat record written to and read from the history file. A HealthScore, MatchScore or
    /// ConfidenceScore of -1 marks a value the source report lacked.
    /// </summary>
    public class ReportSnapshot
    {
        public string ReportId { get; set; } = null!;
        public DateTime Timestamp { get; set; }
        public string Product { get; set; } = null!;
        public string ProductVersion { get; set; } = null!;
        public int HealthScore { get; set; }
        public string Status { get; set; } = null!;
        public int CriticalCount { get; set; }
        public int HighCount { get; set; }
        public int MediumCount { get; set; }
        public int TotalIssues { get; set; }
        public int MatchScore { get; set; }
        public int ConfidenceScore { get; set; }
        public string? UserDescription { get; set; }
        public List<string> TopIssues { get; set; } = new();
        public int LogFilesAnalyzed { get; set; }
    }

    /// <summary>
    /// When HasPrevious is false, only the two messages are set. The numeric fields stay 0 and
    /// PreviousDate stays DateTime.MinValue.
    /// </summary>
    public class TrendAnalysis
    {
        public bool HasPrevious { get; set; }
        public int PreviousScore { get; set; }
        public int CurrentScore { get; set; }
        public int ScoreChange { get; set; }
        public int PreviousIssues { get; set; }
        public int CurrentIssues { get; set; }
        public int IssuesChange { get; set; }
        public DateTime PreviousDate { get; set; }
        public TrendDirection Trend { get; set; }
        public string Message { get; set; } = null!;
        public string MessageEn { get; set; } = null!;
    }

    /// <summary>
    /// Summary figures computed fresh by GetStats on each call. Nothing here is cached.
    /// </summary>
    public class HistoryStats
    {
        public int TotalReports { get; set; }
        public int AverageScore { get; set; }
        public int BestScore { get; set; }
        public int WorstScore { get; set; }
        public string MostAnalyzedProduct { get; set; } = null!;
        public DateTime? FirstReport { get; set; }
        public DateTime? LastReport { get; set; }
    }
}
