/*
 * Plain data types that carry one diagnostic run from the detected product and parsed log entries,
 * through keyword matching and scoring, to a finished report, along with the problem catalogue and
 * its translation records. DiagnosticReport gathers the other types into one object, and
 * ReportHistory later condenses it into a snapshot. Many classes pair an unsuffixed field with an
 * En twin. Their Display properties read AppLanguage.Current on each access, showing the
 * unsuffixed value for Arabic and preferring the En value otherwise. Most reference properties
 * start as null! and must be set by whatever builds the object.
 */
using System;
using System.Collections.Generic;

namespace CADHealthMonitor.Core.Models
{
    #region Installed Product

    public class InstalledProduct
    {
        public AutodeskProduct Product { get; set; }
        public string ProductName { get; set; } = null!;
        public string Version { get; set; } = null!;
        public string? InstallPath { get; set; }
        public string? LogPath { get; set; }
        public DateTime? LastUsed { get; set; }
        public bool IsSelected { get; set; }

        /// <summary>
        /// Joins name and version with one space, so ProductName "Revit" and Version "1.0" give
        /// "Revit 1.0". An unset part becomes an empty string in the interpolation, leaving a stray
        /// space.
        /// </summary>
        public string DisplayName => $"{ProductName} {Version}";
        
        /// <summary>
        /// Any product value other than the four listed members falls to the generic package
        /// symbol.
        /// </summary>
        public string GetEmoji() => Product switch
        {
            AutodeskProduct.AutoCAD => "📐",
            AutodeskProduct.Revit => "🏗️",
            AutodeskProduct.Civil3D => "🛣️",
            AutodeskProduct.Inventor => "⚙️",
            _ => "📦"
        };
    }
    #endregion

    #region Known Problem (Problems.json)

    /// <summary>
    /// Root of the problem catalogue: a version label, an update time and the Problem entries.
    /// Problems starts as an empty list, so it can be enumerated before anything is loaded.
    /// </summary>
    public class ProblemsDatabase
    {
        public string Version { get; set; } = null!;
        public DateTime LastUpdated { get; set; }
        public List<Problem> Problems { get; set; } = new();
    }

    public class Problem
    {
        public string Id { get; set; } = null!;
        public string Product { get; set; } = null!;
        public string Severity { get; set; } = null!;
        public string Category { get; set; } = null!;
        
        /// <summary>
        /// Matches case-insensitively, so "critical" and "High" both map. Null, empty, "Low" and
        /// every other text become Medium. The enum is written as Models.Severity because inside
        /// this class the name Severity refers to the string property.
        /// </summary>
        public Severity GetSeverity() => Severity?.ToUpperInvariant() switch
        {
            "CRITICAL" => Models.Severity.Critical,
            "HIGH" => Models.Severity.High,
            _ => Models.Severity.Medium
        };
        public List<string> Indicators { get; set; } = new();
        public List<string> ImmediateActions { get; set; } = new();
        public List<string> PreventiveActions { get; set; } = new();
        /// <summary>
        /// Applies whenever an entry is created without setting its own weight.
        /// </summary>
        public double ConfidenceWeight { get; set; } = 0.8;
    }

    #endregion

    #region Problem Translation

    /// <summary>
    /// Localized title, description and action lines for one problem entry.
    /// </summary>
    public class ProblemTranslation
    {
        public string Id { get; set; } = null!;
        public string Title { get; set; } = null!;
        public string Description { get; set; } = null!;
        public List<string> Actions { get; set; } = new();
    }

    public class TranslationFile
    {
        public string Language { get; set; } = null!;
        /// <summary>
        /// Keyed by string. Nothing here keeps the dictionary key equal to the Id inside each
        /// entry.
        /// </summary>
        public Dictionary<string, ProblemTranslation> Translations { get; set; } = new();
    }
    #endregion

    #region User Description

    public class UserDescription
    {
        public string RawText { get; set; } = null!;
        /// <summary>
        /// Defaults to local time at construction, not UTC.
        /// </summary>
        public DateTime EnteredAt { get; set; } = DateTime.Now;
        public List<ExtractedKeyword> ExtractedKeywords { get; set; } = new();
        public string? InterpretationSummary { get; set; }
    }

    public class ExtractedKeyword
    {
        public string Keyword { get; set; } = null!;
        public string OriginalPhrase { get; set; } = null!;
        public KeywordCategory Category { get; set; }
        public int Weight { get; set; }
        public List<string> LogIndicators { get; set; } = new();
    }
    #endregion

    #region Match Result

    public class MatchResult
    {
        public int MatchScore { get; set; }
        public MatchLevel MatchLevel { get; set; }
        /// <summary>
        /// Shown when Current is "ar". For other languages it is the fallback when SummaryTextEn is
        /// null. The English text is never used under Arabic, even if this field is null.
        /// </summary>
        public string? SummaryText { get; set; }
        
        // Language-specific summaries
        public string? SummaryTextEn { get; set; }
        
        /// <summary>Get the appropriate summary based on current app language</summary>
        public string? DisplaySummaryText => AppLanguage.Current == "ar" ? SummaryText : SummaryTextEn ?? SummaryText;
        public List<MatchItem> MatchItems { get; set; } = new();
    }

    public class MatchItem
    {
        public string UserPhrase { get; set; } = null!;
        public string? DetectedEvidence { get; set; }
        public string? LogEvidence { get; set; }
        public string? KnowledgeBaseMatch { get; set; }
        public bool IsMatched { get; set; }
        public int Weight { get; set; }
    }
    #endregion

    #region Detected Issue (final issue in report)

    /// <summary>
    /// One issue as listed in a report. ReportHistory labels an issue by Translation.Title and uses
    /// ProblemId when Translation is null, so ProblemId should always be set.
    /// </summary>
    public class DetectedIssue
    {
        public string ProblemId { get; set; } = null!;
        public Problem? Problem { get; set; }
        public ProblemTranslation? Translation { get; set; }
        /// <summary>
        /// DisplayTranslation prefers this for every non-Arabic language and falls back to
        /// Translation when it is null. Under Arabic it is ignored.
        /// </summary>
        public ProblemTranslation? TranslationEn { get; set; }
        public Severity Severity { get; set; }
        public int OccurrenceCount { get; set; }
        public DateTime? FirstSeen { get; set; }
        public DateTime? LastSeen { get; set; }
        public double Confidence { get; set; }
        public string? MatchedPattern { get; set; }
        public string? Source { get; set; }
        
        // Returns the translation for the current app language
        public ProblemTranslation? DisplayTranslation =>
            AppLanguage.Current == "ar" ? Translation : TranslationEn ?? Translation;
    }
    #endregion

    #region Log Entry

    public class LogEntry
    {
        public DateTime Timestamp { get; set; }
        public string Level { get; set; } = null!;
        public string Message { get; set; } = null!;
        public string? Source { get; set; }
        public string? FilePath { get; set; }
        public int LineNumber { get; set; }
    }

    public class LogFile
    {
        public string FilePath { get; set; } = null!;
        public string FileName { get; set; } = null!;
        public DateTime ModifiedDate { get; set; }
        public long SizeBytes { get; set; }
        public AutodeskProduct Product { get; set; }
        public List<LogEntry> Entries { get; set; } = new();
    }
    #endregion

    #region Session Context

    /// <summary>
    /// Whole-number measures of the working session. Each defaults to zero when unset, which reads
    /// the same as a measured zero.
    /// </summary>
    public class SessionContext
    {
        public int FileSizeMB { get; set; }
        public int SessionMinutes { get; set; }
        public int AddinsCount { get; set; }
        public int XRefCount { get; set; }
        public int MemoryUsagePercent { get; set; }
        public string? CurrentFileName { get; set; }
    }
    #endregion

    #region Health Summary

    /// <summary>
    /// Modifier from context that increased/decreased risk score
    /// </summary>
    public class ScoreModifier
    {
        /// <summary>
        /// Name and Reason pair with NameEn and ReasonEn. No Display property chooses between them
        /// here, so readers must pick by language themselves.
        /// </summary>
        public string Name { get; set; } = null!;
        public string NameEn { get; set; } = null!;
        public double Multiplier { get; set; }
        public string Reason { get; set; } = null!;
        public string ReasonEn { get; set; } = null!;
    }

    public class HealthSummary
    {
        public int HealthScore { get; set; }
        public HealthStatus Status { get; set; }
        
        // Base risk score
        public int BaseRisk { get; set; }
        
        // Modifiers from context
        public List<ScoreModifier> Modifiers { get; set; } = new();
        
        // Context multiplier and resulting final risk
        public double ContextMultiplier { get; set; } = 1.0;
        /// <summary>
        /// FinalRisk has no default and is not derived here from BaseRisk or ContextMultiplier.
        /// ContextMultiplier starts at 1.0, the neutral factor, and the builder must set FinalRisk
        /// explicitly.
        /// </summary>
        public int FinalRisk { get; set; }
        
        public int CriticalCount { get; set; }
        public int HighCount { get; set; }
        public int MediumCount { get; set; }
        /// <summary>
        /// Recomputed from the three counters on every read, so it can differ from a report's
        /// DetectedIssues.Count. ReportHistory stores that count, not this sum, as TotalIssues.
        /// </summary>
        public int TotalIssues => CriticalCount + HighCount + MediumCount;
        public string? ShortConclusion { get; set; }
        public string? ShortConclusionEn { get; set; }
    }
    #endregion

    #region Diagnostic Report

    public class DiagnosticReport
    {
        public string ReportId { get; set; } = null!;
        public DateTime GeneratedAt { get; set; }
        public string Language { get; set; } = null!;
        /// <summary>
        /// Sections below are nullable except HealthSummary and the lists, which start empty.
        /// Consumers such as ReportHistory still guard every section with null checks.
        /// </summary>
        public ReportTier Tier { get; set; }
        
        // 1. Product Identification
        public InstalledProduct? ProductInfo { get; set; }
        
        // 2. Session Context
        public SessionContext? Context { get; set; }
        
        // 3. User Description
        public UserDescription? UserDescription { get; set; }
        
        // 4. Match Analysis
        public MatchResult? MatchAnalysis { get; set; }
        
        // 5. System Health
        public HealthSummary HealthSummary { get; set; } = null!;
        
        // 6. Detected Issues (Log Evidence)
        public List<DetectedIssue> DetectedIssues { get; set; } = new();
        
        // Diagnostic Intelligence
        public Diagnostics.CorrelationResult? Correlation { get; set; }
        public Diagnostics.RankingResult? RootCauseRanking { get; set; }
        
        // SystemDiagnostics result (software-level problems)
        public Diagnostics.SystemDiagnosticResult? SystemDiagnostics { get; set; }
        
        // 7. Conclusion based on evidence
        public ConfidenceInfo? Confidence { get; set; }
        
        // Action Plans
        public List<ActionItem> ImmediateActions { get; set; } = new();
        public List<ActionItem> PreventiveActions { get; set; } = new();
        
        // Analysis metadata
        public int LogFilesAnalyzed { get; set; }
        public int DaysAnalyzed { get; set; }
    }

    public class ActionItem
    {
        public string Title { get; set; } = null!;
        /// <summary>
        /// Used as the lookup key for AppLanguage.TranslateAction, so it must match a table key
        /// exactly to get German, Spanish or Japanese text. If it is empty, DisplayTitle returns
        /// Title in every language. Description has no display counterpart and must be chosen by
        /// language at the call site.
        /// </summary>
        public string TitleEn { get; set; } = null!;
        public string Description { get; set; } = null!;
        public string DescriptionEn { get; set; } = null!;
        public string Priority { get; set; } = null!;
        public Severity Importance { get; set; }
        
        /// <summary> Returns the title in the current app language </summary>
        public string DisplayTitle => AppLanguage.TranslateAction(Title, TitleEn);
    }

    public class ConfidenceInfo
    {
        public int Score { get; set; }
        public string Level { get; set; } = null!;
        public List<string> Basis { get; set; } = new();
        /// <summary>
        /// Basis and BasisEn are separate lists, and nothing here requires them to have the same
        /// length.
        /// </summary>
        public List<string> BasisEn { get; set; } = new();
        public string? Explanation { get; set; }
        public string? ExplanationEn { get; set; }
    }
    #endregion

    #region Analysis Progress Event

    /// <summary>
    /// Progress payload. PercentComplete is a plain int with no range enforced here, and Status and
    /// StatusEn follow the same Arabic/English pairing as the report fields.
    /// </summary>
    public class AnalysisProgressEventArgs : EventArgs
    {
        public int PercentComplete { get; set; }
        public string Status { get; set; } = null!;
        public string StatusEn { get; set; } = null!;
        public string? CurrentFile { get; set; }
    }
    #endregion
}
