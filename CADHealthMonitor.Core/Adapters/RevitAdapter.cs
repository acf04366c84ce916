/*
 * Scans Revit journal and log files under local application data. Files named journal* go through
 * a journal pass, which dates entries by the latest TimeStamp directive seen and flags a journal
 * with no Jrn.Close line as an abnormal session. Other files use the base line-by-line keyword
 * scan. Journal messages are cut down to the text after the last Jrn directive.
 */
using CADHealthMonitor.Core.Models;

namespace CADHealthMonitor.Core.Adapters;

/// <summary>
/// Revit product adapter for parsing Revit logs
/// </summary>
public class RevitAdapter : ProductAdapterBase
{
    public override AutodeskProduct Product => AutodeskProduct.Revit;

    /// <summary>
    /// The first folder contains the versioned Journals folders, and GetLogFiles searches
    /// subfolders, so a journal is found through both paths. The base DistinctBy on the full path
    /// keeps one copy.
    /// </summary>
    protected override string[] LogFolderPaths => new[]
    {
        @"Autodesk\Revit",
        @"Autodesk\Revit\Autodesk Revit 2024\Journals",
        @"Autodesk\Revit\Autodesk Revit 2023\Journals",
        @"Autodesk\Revit\Autodesk Revit 2022\Journals"
    };

    protected override string[] LogFilePatterns => new[]
    {
        "journal.*.txt",
        "*.log"
    };

    protected override Dictionary<string, string> ErrorPatterns => new()
    {
        { "Jrn.Directive \"ErrorDialog\"", "Critical" },
        { "Jrn.Directive \"TaskDialogResult\"", "High" },
        { "terminated", "Critical" },
        { "crash", "Critical" },
        { "corrupt", "Critical" },
        { "Cannot open", "Critical" },
        { "Error", "High" },
        { "Warning", "Medium" },
        { "failed", "High" },
        { "sync failed", "High" },
        { "worksharing", "High" },
        { "central model", "High" },
        { "slow", "Medium" },
        { "performance", "Medium" }
    };

    /// <summary>
    /// The prefix test ignores case, so only files beginning with "journal" get journal handling,
    /// even if they end in .log.
    /// </summary>
    public override List<LogEntry> ParseLogFile(LogFile logFile)
    {
        var entries = new List<LogEntry>();

        try
        {
            // Revit journal files have different format
            if (logFile.FileName.StartsWith("journal", StringComparison.OrdinalIgnoreCase))
            {
                entries.AddRange(ParseJournalFile(logFile));
            }
            else
            {
                entries.AddRange(base.ParseLogFile(logFile));
            }
        }
        catch
        {
            // Skip unreadable files
        }

        return entries;
    }

    private List<LogEntry> ParseJournalFile(LogFile logFile)
    {
        var entries = new List<LogEntry>();

        try
        {
            string[] lines = File.ReadAllLines(logFile.FilePath);
            // Holds the latest TimeStamp date seen so far. Each entry takes the value current when
            // its line is read, and lines before any TimeStamp fall back to the file's modified
            // time.
            DateTime? sessionStart = null;
            bool hasClose = false;

            foreach (string line in lines)
            {
                // Look for session start timestamp
                if (line.Contains("Jrn.Directive \"TimeStamp\""))
                {
                    // Only the date part is matched, so sessionStart has a midnight time of day.
                    var match = System.Text.RegularExpressions.Regex.Match(line, @"\d{4}-\d{2}-\d{2}");
                    if (match.Success && DateTime.TryParse(match.Value, out DateTime timestamp))
                    {
                        sessionStart = timestamp;
                    }
                }

                // Check for proper session close
                if (line.Contains("Jrn.Close"))
                {
                    hasClose = true;
                }

                // Look for error patterns
                foreach (var pattern in ErrorPatterns)
                {
                    // Blank lines are not skipped here, but they contain none of the non-empty
                    // keys, so they produce no entry.
                    if (line.Contains(pattern.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        var entry = new LogEntry
                        {
                            Timestamp = sessionStart ?? logFile.ModifiedDate,
                            Level = pattern.Value,
                            Message = ExtractJournalMessage(line),
                            Source = logFile.FileName,
                            FilePath = logFile.FilePath
                        };
                        entries.Add(entry);
                        break;
                    }
                }
            }

            // If journal ended without Jrn.Close, it might have crashed
            if (!hasClose && lines.Length > 10) // Has content but no proper close
            {
                // Added once per journal when no line contains "Jrn.Close" and the file has more
                // than 10 lines. An 11-line journal without it gets this Critical entry, while a
                // 10-line one does not.
                entries.Add(new LogEntry
                {
                    Timestamp = logFile.ModifiedDate,
                    Level = "Critical",
                    Message = "Session terminated abnormally (no Jrn.Close found)",
                    Source = logFile.FileName,
                    FilePath = logFile.FilePath
                });
            }
        }
        catch
        {
            // Skip unreadable files
        }

        return entries;
    }

    /// <summary>
    /// The greedy regex removes everything up to and including the last "Jrn.&lt;word&gt;" and the
    /// spaces after it, and then quotes and whitespace are trimmed from both ends. So Jrn.Directive
    /// "ErrorDialog" gives ErrorDialog. A bare "Jrn.Close" leaves nothing, so the whole original
    /// line is returned.
    /// </summary>
    private string ExtractJournalMessage(string line)
    {
        // Extract meaningful message from Revit journal directive
        var cleaned = System.Text.RegularExpressions.Regex.Replace(line, @"^.*Jrn\.\w+\s*", "");
        cleaned = cleaned.Trim('"', ' ', '\t');
        return string.IsNullOrEmpty(cleaned) ? line : cleaned;
    }
}
