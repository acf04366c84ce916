/*
 * Defines the result model of a system diagnostic run: a list of SystemCheck entries with status,
 * severity, texts and risk points, plus a summary of counts. Display properties choose text by the
 * process-wide AppLanguage.Current. Arabic uses the primary fields and English the En fields.
 * Other languages first look up CheckTranslations, then fall back to English and finally to the
 * primary text. The filtered check lists are rebuilt on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CADHealthMonitor.Core.Models;
using CADHealthMonitor.Core.Reports;

namespace CADHealthMonitor.Core.Diagnostics;

public class SystemDiagnosticResult
{
    public DateTime CheckedAt { get; set; }
    public List<SystemCheck> Checks { get; set; } = new();
    public SystemDiagnosticSummary Summary { get; set; }
    
    /// <summary>
    /// Each property filters Checks again on every access and returns a new list, so changing that
    /// list leaves Checks untouched. Info, Skipped and Error checks appear in none of the three
    /// lists.
    /// </summary>
    public List<SystemCheck> FailedChecks => Checks.Where(c => c.Status == CheckStatus.Failed).ToList();
    public List<SystemCheck> WarningChecks => Checks.Where(c => c.Status == CheckStatus.Warning).ToList();
    public List<SystemCheck> PassedChecks => Checks.Where(c => c.Status == CheckStatus.Passed).ToList();
    
    /// <summary>
    /// Only Severity is tested, so a check that passed but is marked Critical still makes this
    /// true.
    /// </summary>
    public bool HasCriticalIssues => Checks.Any(c => c.Severity == CheckSeverity.Critical);
}

public class SystemCheck
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string NameEn { get; set; }
    public SystemCheckCategory Category { get; set; }
    public CheckStatus Status { get; set; }
    public CheckSeverity Severity { get; set; }
    public string Message { get; set; }
    public string MessageEn { get; set; }
    public string FixSuggestion { get; set; }
    public string FixSuggestionEn { get; set; }
    public int RiskPoints { get; set; }
    public string AutoFixId { get; set; }
    public Dictionary<string, string> Details { get; set; } = new();
    
    /// <summary>
    /// It is static and backed by AppLanguage.Current, so setting it switches the language for
    /// every check and for any other reader of that value.
    /// </summary>
    public static string CurrentLanguage
    {
        get => AppLanguage.Current;
        set => AppLanguage.Current = value;
    }

    /// <summary>
    /// Arabic returns Name directly, even when it is null. Name translations are looked up by Id,
    /// whereas the message and fix lookups receive the whole check.
    /// </summary>
    public string DisplayName
    {
        get
        {
            var lang = CurrentLanguage;
            if (lang == "ar") return Name;
            if (lang != "en")
            {
                var trans = CheckTranslations.GetName(Id, lang);
                if (trans != null) return trans;
            }
            // Reached for English or when no translation exists, and falls back to Name when
            // NameEn is null.
            return NameEn ?? Name;
        }
    }
    
    public string DisplayMessage
    {
        get
        {
            var lang = CurrentLanguage;
            if (lang == "ar") return Message;
            if (lang != "en")
            {
                var trans = CheckTranslations.GetMessage(this, lang);
                if (trans != null) return trans;
            }
            return MessageEn ?? Message;
        }
    }
    
    public string DisplayFixSuggestion
    {
        get
        {
            var lang = CurrentLanguage;
            if (lang == "ar") return FixSuggestion;
            if (lang != "en")
            {
                var trans = CheckTranslations.GetFix(this, lang);
                if (trans != null) return trans;
            }
            return FixSuggestionEn ?? FixSuggestion;
        }
    }
    
    /// <summary>
    /// English and unlisted languages show the enum name, so High stays High for fr. Only ar, de,
    /// es and ja get translated words.
    /// </summary>
    public string DisplaySeverity
    {
        get
        {
            var lang = CurrentLanguage;
            if (lang == "en")
                return Severity.ToString();

            return Severity switch
            {
                CheckSeverity.Critical => lang switch { "ar" => "حرج", "de" => "Kritisch", "es" => "Crítico", "ja" => "重大", _ => Severity.ToString() },
                CheckSeverity.High => lang switch { "ar" => "عالي", "de" => "Hoch", "es" => "Alto", "ja" => "高", _ => Severity.ToString() },
                CheckSeverity.Medium => lang switch { "ar" => "متوسط", "de" => "Mittel", "es" => "Medio", "ja" => "中", _ => Severity.ToString() },
                CheckSeverity.Low => lang switch { "ar" => "منخفض", "de" => "Niedrig", "es" => "Bajo", "ja" => "低", _ => Severity.ToString() },
                _ => Severity.ToString()
            };
        }
    }
    
    public string StatusIcon => Status switch
    {
        CheckStatus.Passed => "✅",
        CheckStatus.Warning => "⚠\uFE0F",
        CheckStatus.Failed => "❌",
        CheckStatus.Info => "ℹ\uFE0F",
        CheckStatus.Skipped => "⏭\uFE0F",
        CheckStatus.Error => "💥",
        _ => "❓"
    };
    
    /// <summary>
    /// Any severity value not listed here, including undefined enum values, shows the green marker.
    /// </summary>
    public string SeverityIcon => Severity switch
    {
        CheckSeverity.Critical => "🔴",
        CheckSeverity.High => "🟠",
        CheckSeverity.Medium => "🟡",
        CheckSeverity.Low => "🔵",
        _ => "🟢"
    };
}

/// <summary>
/// Plain counters with no logic of their own. Nothing here keeps them in step with Checks, so they
/// hold whatever the code building the result assigns.
/// </summary>
public class SystemDiagnosticSummary
{
    public int TotalChecks { get; set; }
    public int PassedCount { get; set; }
    public int WarningCount { get; set; }
    public int FailedCount { get; set; }
    public int InfoCount { get; set; }
    public int SkippedCount { get; set; }
    public int TotalRiskPoints { get; set; }
    public int AutoFixableCount { get; set; }
    public int ComponentScore { get; set; }
}
