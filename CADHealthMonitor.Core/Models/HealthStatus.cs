namespace CADHealthMonitor.Core.Models;

/// <summary>
/// Health status levels
/// </summary>
public enum HealthStatus
{
    Excellent = 0,
    Good,
    Warning,
    Critical,
    Emergency
}
