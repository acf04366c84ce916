namespace CADHealthMonitor.Core.Models;

/// <summary>
/// Report edition tier
/// </summary>
public enum ReportTier
{
    Free = 0,
    Pro = 1
}
