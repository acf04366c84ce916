namespace CADHealthMonitor.Core.Models;

/// <summary>
/// Severity with impact weight as value
/// </summary>
public enum Severity
{
    Medium = 1,
    High = 4,
    Critical = 10
}
