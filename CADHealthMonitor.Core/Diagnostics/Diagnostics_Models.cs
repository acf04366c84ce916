using System;

namespace CADHealthMonitor.Core.Diagnostics
{
    /// <summary>
    /// Likelihood of a suspected cause
    /// </summary>
    public enum CauseLikelihood
    {
        VeryLikely,
        Likely,
        Possible,
        Unlikely,
        VeryUnlikely
    }

    /// <summary>
    /// System diagnostic check categories
    /// </summary>
    public enum SystemCheckCategory
    {
        Memory,
        Disk,
        Display,
        Graphics,
        Runtime,
        Security,
        System,
        Product
    }

    /// <summary>
    /// Check execution status
    /// </summary>
    public enum CheckStatus
    {
        Passed,
        Warning,
        Failed,
        Info,
        Skipped,
        Error
    }

    /// <summary>
    /// Severity level for issues found
    /// </summary>
    public enum CheckSeverity
    {
        None,
        Low,
        Medium,
        High,
        Critical
    }
}
