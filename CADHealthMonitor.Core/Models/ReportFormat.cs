namespace CADHealthMonitor.Core.Models;

/// <summary>
/// Output format of a report
/// </summary>
public enum ReportFormat
{
    Html = 0,
    Pdf = 1,
    Text = 2,
    Json = 3,
    Excel = 4
}
