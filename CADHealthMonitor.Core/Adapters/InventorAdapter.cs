/*
 * Reads Inventor logs from the Inventor and CER folders under local application data, and hands
 * most files to the shared base scan. Files whose names begin with "iLogic" go through a separate
 * pass that looks for three fixed words instead of the keyword table, so the table below only
 * governs the other files.
 */
using CADHealthMonitor.Core.Models;

namespace CADHealthMonitor.Core.Adapters;

/// <summary>
/// Inventor product adapter for parsing Inventor logs
/// </summary>
public class InventorAdapter : ProductAdapterBase
{
    public override AutodeskProduct Product => AutodeskProduct.Inventor;

    protected override string[] LogFolderPaths => new[]
    {
        @"Autodesk\Inventor",
        @"Autodesk\Inventor 2024",
        @"Autodesk\Inventor 2023",
        @"Autodesk\CER"
    };

    protected override string[] LogFilePatterns => new[]
    {
        "*.log",
        "Inventor*.log",
        "iLogic*.log",
        "AddIn*.log"
    };

    /// <summary>
    /// Used by the base scan, which stops at the first key in enumeration order that the line
    /// contains, ignoring case. Keys match inside words, so "Exception" also matches a line naming
    /// a specific exception type.
    /// </summary>
    protected override Dictionary<string, string> ErrorPatterns => new()
    {
        { "FATAL", "Critical" },
        { "crash", "Critical" },
        { "Exception", "Critical" },
        { "Out of memory", "Critical" },
        { "Access Violation", "Critical" },
        { "assembly", "High" },
        { "constraint failed", "High" },
        { "missing component", "High" },
        { "reference error", "High" },
        { "iLogic", "High" },
        { "rule failed", "High" },
        { "script error", "High" },
        { "Warning", "Medium" },
        { "performance", "Medium" },
        { "slow", "Medium" }
    };

    /// <summary>
    /// The name test ignores case, so "ILOGIC_rules.log" also takes the iLogic path. Both paths
    /// catch their own read errors, so a bad file gives an empty list.
    /// </summary>
    public override List<LogEntry> ParseLogFile(LogFile logFile)
    {
        var entries = new List<LogEntry>();

        try
        {
            // Inventor logs may have specific formats
            if (logFile.FileName.StartsWith("iLogic", StringComparison.OrdinalIgnoreCase))
            {
                entries.AddRange(ParseiLogicLog(logFile));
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

    /// <summary>
    /// Flags any non-blank line containing "Error", "Exception" or "Failed", ignoring case. A line
    /// with "Exception" is Critical and any other match is High, so "Rule X failed" gives High.
    /// Entries carry the file's modified time and no LineNumber, so LineNumber keeps its default.
    /// </summary>
    private List<LogEntry> ParseiLogicLog(LogFile logFile)
    {
        var entries = new List<LogEntry>();

        try
        {
            string[] lines = File.ReadAllLines(logFile.FilePath);

            foreach (string line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                // iLogic specific error patterns
                if (line.Contains("Error", StringComparison.OrdinalIgnoreCase) ||
                    line.Contains("Exception", StringComparison.OrdinalIgnoreCase) ||
                    line.Contains("Failed", StringComparison.OrdinalIgnoreCase))
                {
                    entries.Add(new LogEntry
                    {
                        Timestamp = logFile.ModifiedDate,
                        Level = line.Contains("Exception", StringComparison.OrdinalIgnoreCase) ? "Critical" : "High",
                        Message = line.Trim(),
                        Source = logFile.FileName,
                        FilePath = logFile.FilePath
                    });
                }
            }
        }
        catch
        {
            // Skip unreadable files
        }

        return entries;
    }
}
