/*
 * Turns AutoCAD log, error, CER and crash-dump files into LogEntry lists for the adapter base.
 * ParseLogFile picks a parser from the file name: CER logs, acad.err, dump files and all other
 * files each take their own path. The standard parser scans line by line against ErrorPatterns,
 * the acad.err parser rates every line with DetermineErrorLevel, and the CER parser reads the
 * whole file at once. Each parser catches its own failures and returns what it has gathered so
 * far, so an unreadable file yields fewer entries instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using CADHealthMonitor.Core.Models;

namespace CADHealthMonitor.Core.Adapters
{
    /// <summary>
    /// Adapter for AutoCAD (*.log, acad.err, CER logs, crash dumps).
    /// </summary>
    public class AutoCADAdapter : ProductAdapterBase
    {
        public override AutodeskProduct Product => AutodeskProduct.AutoCAD;

        protected override string[] LogFolderPaths => new[]
        {
            @"Autodesk\AutoCAD",
            @"Autodesk\AutoCAD 2024",
            @"Autodesk\AutoCAD 2023",
            @"Autodesk\AutoCAD 2022",
            @"Autodesk\CER"
        };

        /// <summary>
        /// Files matched here are later routed by name in ParseLogFile, so a new pattern with no
        /// matching branch there falls through to the standard parser.
        /// </summary>
        protected override string[] LogFilePatterns => new[]
        {
            "*.log",
            "acad.err",
            "CERLog*.txt",
            "*.dmp"
        };

        /// <summary>
        /// Keys match as case-insensitive substrings of a line, and the value is the level given to
        /// it. Short keys such as "crash" or "GPU" also match inside longer words. A new dictionary
        /// is built on each read of this property.
        /// </summary>
        protected override Dictionary<string, string> ErrorPatterns => new()
        {
            { "FATAL ERROR", "Critical" },
            { "Access Violation", "Critical" },
            { "INTERNAL ERROR", "Critical" },
            { "Unhandled Exception", "Critical" },
            { "terminated unexpectedly", "Critical" },
            { "Out of memory", "Critical" },
            { "crash", "Critical" },
            { "ERROR", "High" },
            { "XREF", "High" },
            { "external reference", "High" },
            { "unresolved", "High" },
            { "timeout", "High" },
            { "failed to load", "High" },
            { "TDR", "High" },
            { "GPU", "High" },
            { "display driver", "High" },
            { "WARNING", "Medium" },
            { "slow", "Medium" },
            { "performance", "Medium" },
            { "regen", "Medium" },
            { "regenerating", "Medium" }
        };

        /// <summary>
        /// Name checks run in order: CERLog prefix, exact acad.err, .dmp suffix, then the standard
        /// parser, so a file named CERLog1.log goes to the CER parser. The outer catch covers
        /// failures outside the helpers, such as a null FileName.
        /// </summary>
        public override List<LogEntry> ParseLogFile(LogFile logFile)
        {
            var entries = new List<LogEntry>();

            try
            {
                // Handle different log types
                if (logFile.FileName.StartsWith("CERLog", System.StringComparison.OrdinalIgnoreCase))
                {
                    entries.AddRange(ParseCERLog(logFile));
                }
                else if (logFile.FileName.Equals("acad.err", System.StringComparison.OrdinalIgnoreCase))
                {
                    entries.AddRange(ParseAcadErrorFile(logFile));
                }
                else if (logFile.FileName.EndsWith(".dmp", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Dump contents are never read; the file's presence alone gives one Critical
                    // entry dated by its modification time.
                    entries.Add(new LogEntry
                    {
                        Timestamp = logFile.ModifiedDate,
                        Level = "Critical",
                        Message = $"Crash dump file found: {logFile.FileName}",
                        Source = logFile.FileName,
                        FilePath = logFile.FilePath
                    });
                }
                else
                {
                    entries.AddRange(ParseStandardLog(logFile));
                }
            }
            catch
            {
                // Return any entries found before the error
            }

            return entries;
        }

        private List<LogEntry> ParseStandardLog(LogFile logFile)
        {
            var entries = new List<LogEntry>();

            try
            {
                var lines = File.ReadAllLines(logFile.FilePath);
                int lineNum = 0;
                DateTime? currentTimestamp = null;

                foreach (var line in lines)
                {
                    // Blank lines are still counted, so LineNumber is the 1-based line in the
                    // file.
                    lineNum++;
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    // Try to extract timestamp
                    var ts = ParseTimestamp(line);
                    // A timestamp found on one line carries over to later lines that have none;
                    // lines before the first timestamp use the file's modification date.
                    if (ts.HasValue) currentTimestamp = ts;

                    // Check for error patterns
                    foreach (var pattern in ErrorPatterns)
                    {
                        if (line.Contains(pattern.Key, System.StringComparison.OrdinalIgnoreCase))
                        {
                            entries.Add(new LogEntry
                            {
                                Timestamp = currentTimestamp ?? logFile.ModifiedDate,
                                Level = pattern.Value,
                                Message = ExtractErrorMessage(line),
                                Source = logFile.FileName,
                                FilePath = logFile.FilePath,
                                LineNumber = lineNum
                            });
                            // The break limits each line to one entry, using the level of the
                            // first matching key met while enumerating, so a line holding both
                            // "FATAL ERROR" and "WARNING" is not reported twice.
                            break;
                        }
                    }
                }
            }
            catch
            {
                // Return any entries found before the error
            }

            return entries;
        }

        private List<LogEntry> ParseCERLog(LogFile logFile)
        {
            var entries = new List<LogEntry>();

            try
            {
                var content = File.ReadAllText(logFile.FilePath);

                // CER logs carry "Error Type" and "Error Description" lines
                var errorTypeMatch = Regex.Match(content, @"Error Type:\s*(.+?)(?:\r?\n|$)");
                var errorDescMatch = Regex.Match(content, @"Error Description:\s*(.+?)(?:\r?\n|$)");

                var errorType = errorTypeMatch.Success ? errorTypeMatch.Groups[1].Value.Trim() : "Unknown Error";
                var errorDesc = errorDescMatch.Success ? errorDescMatch.Groups[1].Value.Trim() : "";

                // One summary entry is added for every readable file, before the keyword checks.
                // With neither line present the message is "Unknown Error:", because Trim drops
                // the space left by the empty description.
                entries.Add(new LogEntry
                {
                    Timestamp = logFile.ModifiedDate,
                    Level = "Critical",
                    Message = $"{errorType}: {errorDesc}".Trim(),
                    Source = logFile.FileName,
                    FilePath = logFile.FilePath
                });

                // Look for specific CAD error types
                if (content.Contains("Access Violation", System.StringComparison.OrdinalIgnoreCase))
                {
                    // These keyword entries come in addition to the summary, so a fault named in
                    // the Error Type line can appear in two entries.
                    entries.Add(new LogEntry
                    {
                        Timestamp = logFile.ModifiedDate,
                        Level = "Critical",
                        Message = "Memory Access Violation detected",
                        Source = logFile.FileName,
                        FilePath = logFile.FilePath
                    });
                }

                if (content.Contains("Out of memory", System.StringComparison.OrdinalIgnoreCase))
                {
                    entries.Add(new LogEntry
                    {
                        Timestamp = logFile.ModifiedDate,
                        Level = "Critical",
                        Message = "Out of memory condition",
                        Source = logFile.FileName,
                        FilePath = logFile.FilePath
                    });
                }
            }
            catch
            {
                // Return any entries found before the error
            }

            return entries;
        }

        private List<LogEntry> ParseAcadErrorFile(LogFile logFile)
        {
            var entries = new List<LogEntry>();

            try
            {
                var lines = File.ReadAllLines(logFile.FilePath);

                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    // Every nonblank line becomes an entry with no filtering; all share the file's
                    // modification date because lines are not parsed for time.
                    entries.Add(new LogEntry
                    {
                        Timestamp = logFile.ModifiedDate,
                        Level = DetermineErrorLevel(line),
                        Message = line.Trim(),
                        Source = "acad.err",
                        FilePath = logFile.FilePath
                    });
                }
            }
            catch
            {
                // Return any entries found before the error
            }

            return entries;
        }

        /// <summary>
        /// Checks run from most to least severe on upper-cased text, so "Failed: access violation"
        /// is Critical, "Load failed" is High and any other text is Medium.
        /// </summary>
        private string DetermineErrorLevel(string message)
        {
            var upper = message.ToUpperInvariant();

            if (upper.Contains("FATAL") || upper.Contains("CRASH") || upper.Contains("VIOLATION"))
                return "Critical";

            if (upper.Contains("ERROR") || upper.Contains("FAILED"))
                return "High";

            return "Medium";
        }
    }
}
