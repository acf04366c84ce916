namespace CADHealthMonitor.Core.Reports;

/// <summary>
/// Direction of a trend over time
/// </summary>
public enum TrendDirection
{
    StrongImprovement = 0,
    Improvement = 1,
    Stable = 2,
    Decline = 3,
    StrongDecline = 4
}
