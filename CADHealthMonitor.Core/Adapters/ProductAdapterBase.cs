/*
 * Finds and scans Autodesk product logs under the user's local application data folder. Subclasses
 * supply the folder list, file-name patterns and a keyword-to-level table. IsInstalled and
 * GetLogFiles probe those folders, ParseLogFile turns matching lines into LogEntry records, and
 * ParseAllLogsAsync runs discovery and then parsing. Folder and read errors are caught, so they
 * show up as missing files or empty results instead of exceptions.
 */
using System.Text.RegularExpressions;
using CADHealthMonitor.Core.Models;

namespace CADHealthMonitor.Core.Adapters;

public abstract class ProductAdapterBase : IProductAdapter
{
    public abstract AutodeskProduct Product { get; }

    protected abstract string[] LogFolderPaths { get; }
    protected abstract string[] LogFilePatterns { get; }
    protected abstract Dictionary<string, string> ErrorPatterns { get; }

    /// <summary>
    /// Resolved again on every access and used as the root for every relative folder in
    /// LogFolderPaths.
    /// </summary>
    protected string LocalAppData =>
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>
    /// True as soon as any one listed folder exists, even if it holds no log files.
    /// </summary>
    public virtual bool IsInstalled()
    {
        foreach (string folder in LogFolderPaths)
        {
            string fullPath = Path.Combine(LocalAppData, folder);
            if (Directory.Exists(fullPath))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The first listed log folder that exists, as a full path, or null when none does.
    /// </summary>
    public string? GetExistingLogFolder() =>
        LogFolderPaths.Select(folder => Path.Combine(LocalAppData, folder)).FirstOrDefault(Directory.Exists);

    public virtual List<LogFile> GetLogFiles(int daysBack = 30)
    {
        var logFiles = new List<LogFile>();
        // Files last written on or after this local time are kept, so with daysBack 30 only files
        // written within the last 30 days count. A daysBack of 0 keeps only files written since
        // this call began.
        var cutoffDate = DateTime.Now.AddDays(-daysBack);

        foreach (string folder in LogFolderPaths)
        {
            string fullPath = Path.Combine(LocalAppData, folder);
            if (!Directory.Exists(fullPath))
                continue;

            // Each pattern searches the whole tree separately, so a file matching two patterns
            // (such as "*.log" and "c3d*.log") is found twice; the list keeps it once.
            foreach (string pattern in LogFilePatterns)
            {
                try
                {
                    var files = Directory.GetFiles(fullPath, pattern, SearchOption.AllDirectories);

                    foreach (var file in files)
                    {
                        var fileInfo = new FileInfo(file);
                        if (fileInfo.LastWriteTime >= cutoffDate)
                        {
                            logFiles.Add(new LogFile
                            {
                                FilePath = file,
                                FileName = fileInfo.Name,
                                ModifiedDate = fileInfo.LastWriteTime,
                                SizeBytes = fileInfo.Length,
                                Product = Product
                            });
                        }
                    }
                }
                catch
                {
                    // Skip inaccessible folders
                }
            }
        }

        // DistinctBy keeps the first record for each path, and the compare is case-sensitive. The
        // result is sorted newest first, and that order carries into ParseAllLogsAsync.
        return logFiles.DistinctBy(f => f.FilePath).OrderByDescending(f => f.ModifiedDate).ToList();
    }

    public virtual List<LogEntry> ParseLogFile(LogFile logFile)
    {
        var entries = new List<LogEntry>();

        try
        {
            string[] lines = File.ReadAllLines(logFile.FilePath);
            // The count is 1-based and includes blank lines, so LineNumber matches the line's
            // position in the file.
            int lineNumber = 0;

            foreach (string line in lines)
            {
                lineNumber++;

                if (string.IsNullOrWhiteSpace(line))
                    continue;

                // Check for error patterns
                foreach (var pattern in ErrorPatterns)
                {
                    if (line.Contains(pattern.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        var entry = new LogEntry
                        {
                            Timestamp = logFile.ModifiedDate,
                            Level = pattern.Value,
                            Message = line.Trim(),
                            Source = logFile.FileName,
                            FilePath = logFile.FilePath,
                            LineNumber = lineNumber
                        };
                        entries.Add(entry);
                        // At most one entry per line: the first key found in the table's
                        // enumeration sets the level, even when later keys also match.
                        break;
                    }
                }
            }
        }
        catch
        {
            // Skip unreadable files
        }

        return entries;
    }

    /// <summary>
    /// Files are parsed one at a time. Each parse runs on the thread pool and is awaited before the
    /// next starts, so entries come out grouped by file in newest-first order.
    /// </summary>
    public virtual async Task<List<LogEntry>> ParseAllLogsAsync(int daysBack = 30)
    {
        var allEntries = new List<LogEntry>();
        var logFiles = GetLogFiles(daysBack);

        foreach (var logFile in logFiles)
        {
            var entries = await Task.Run(() => ParseLogFile(logFile));
            allEntries.AddRange(entries);
        }

        return allEntries;
    }

    /// <summary>
    /// Returns the first match of these three shapes that DateTime.TryParse accepts. TryParse uses
    /// the current culture, so whether the slash and dash forms read day or month first depends on
    /// that culture. Returns null when nothing matches.
    /// </summary>
    protected DateTime? ParseTimestamp(string line)
    {
        // Common timestamp formats in Autodesk logs
        string[] patterns = new[]
        {
            @"\d{4}-\d{2}-\d{2}\s+\d{2}:\d{2}:\d{2}",
            @"\d{2}/\d{2}/\d{4}\s+\d{2}:\d{2}:\d{2}",
            @"\d{2}-\d{2}-\d{4}\s+\d{2}:\d{2}:\d{2}"
        };

        foreach (var pattern in patterns)
        {
            var match = Regex.Match(line, pattern);
            if (match.Success && DateTime.TryParse(match.Value, out DateTime timestamp))
            {
                return timestamp;
            }
        }

        return null;
    }

    /// <summary>
    /// The timestamp is stripped before the tag, so a line that starts with a timestamp followed by
    /// "[WARN]" loses both. A tag containing a space or punctuation is not a single \w+ run and
    /// stays.
    /// </summary>
    protected string ExtractErrorMessage(string line)
    {
        // Remove common prefixes and timestamps
        var cleaned = Regex.Replace(line, @"^\d{4}-\d{2}-\d{2}\s+\d{2}:\d{2}:\d{2}\s*", "");
        cleaned = Regex.Replace(cleaned, @"^\[\w+\]\s*", "");
        return cleaned.Trim();
    }
}
