namespace CADHealthMonitor.Core.Models;

/// <summary>
/// Match level for keyword matching
/// </summary>
public enum MatchLevel
{
    None = 0,
    Weak = 1,
    Partial = 2,
    Good = 3,
    Excellent = 4
}
