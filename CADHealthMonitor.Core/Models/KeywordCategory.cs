namespace CADHealthMonitor.Core.Models;

/// <summary>
/// Category of a diagnostic keyword
/// </summary>
public enum KeywordCategory
{
    Crash = 0,
    Performance = 1,
    File = 2,
    Product = 3,
    System = 4,
    Timing = 5
}
