/*
 * Contract for one product's log adapter: whether it is installed, which recent log files exist,
 * and how to turn them into entries.
 */
using CADHealthMonitor.Core.Models;

namespace CADHealthMonitor.Core.Adapters;

/// <summary>
/// Interface for product-specific log parsers
/// </summary>
public interface IProductAdapter
{
    AutodeskProduct Product { get; }
    bool IsInstalled();
    List<LogFile> GetLogFiles(int daysBack = 30);
    List<LogEntry> ParseLogFile(LogFile logFile);
    Task<List<LogEntry>> ParseAllLogsAsync(int daysBack = 30);
}
