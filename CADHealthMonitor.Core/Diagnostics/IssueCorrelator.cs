/*
 * Groups detected issues that probably share a root cause, in two passes. First, each fixed rule
 * in list order claims every still-unclaimed issue it matches, by category, by a keyword in the
 * matched pattern or by a category name inside the problem id, and forms a group once two or more
 * match. Then the leftover issues are clustered by how close their LastSeen times are. A shared
 * set of claimed problem ids keeps any issue from landing in two groups. MergeCorrelatedIssues
 * then collapses each group into one representative issue, so it must run on a result that
 * Correlate produced.
 */
using CADHealthMonitor.Core.Models;

namespace CADHealthMonitor.Core.Diagnostics;

/// <summary>
/// Intelligent Issue Correlator - Correlates multiple issues to find root causes
/// Groups related issues that likely have the same underlying cause
/// </summary>
public class IssueCorrelator
{
    /// <summary>
    /// Correlation rules: issues that often occur together
    /// </summary>
    private static readonly List<CorrelationRule> Rules = new()
    {
        new CorrelationRule
        {
            // List order is significant: Correlate walks the rules from top to bottom and an issue
            // claimed by an earlier rule is never offered to a later one. For example, an issue in
            // category "Performance" matches both MEMORY-GROUP and PERFORMANCE-GROUP, but it joins
            // the memory group whenever that group forms.
            Id = "GPU-GROUP",
            RootCause = "GPU/Graphics Driver Issue",
            RootCauseAr = "مشكلة في كرت الشاشة أو تعريفه",
            Categories = new[] { "GPU", "Display", "Render", "Graphics", "3D", "Navigation" },
            Indicators = new[] { "GPU", "DirectX", "OpenGL", "TDR", "display driver", "graphics", "render", "hardware acceleration" },
            Severity = Severity.Critical,
            FixSuggestion = "تحديث تعريف كرت الشاشة من موقع الشركة المصنعة",
            FixSuggestionEn = "Update GPU driver from manufacturer's website"
        },
        new CorrelationRule
        {
            Id = "MEMORY-GROUP",
            RootCause = "Memory Exhaustion",
            RootCauseAr = "نفاد الذاكرة (RAM)",
            Categories = new[] { "Memory", "Performance", "Crash" },
            Indicators = new[] { "out of memory", "memory allocation", "heap", "virtual memory", "page file", "working set", "GC", "low memory" },
            Severity = Severity.Critical,
            FixSuggestion = "أغلق البرامج الأخرى، أو زِد الذاكرة، أو قسّم الملف",
            FixSuggestionEn = "Close other programs, add RAM, or split the file"
        },
        new CorrelationRule
        {
            Id = "CORRUPTION-GROUP",
            RootCause = "File Corruption",
            RootCauseAr = "تلف في الملف",
            Categories = new[] { "Corruption", "File", "Save", "Database" },
            Indicators = new[] { "corrupt", "invalid", "damaged", "error reading", "checksum", "recovery", "audit", "inconsistent", "truncated" },
            Severity = Severity.Critical,
            FixSuggestion = "استخدم RECOVER أو AUDIT لإصلاح الملف، واحتفظ بنسخة احتياطية",
            FixSuggestionEn = "Use RECOVER or AUDIT to repair the file, keep backups"
        },
        new CorrelationRule
        {
            Id = "NETWORK-LICENSE-GROUP",
            RootCause = "Network/License Issue",
            RootCauseAr = "مشكلة في الشبكة أو الترخيص",
            Categories = new[] { "Network", "License", "Sync", "Worksharing" },
            Indicators = new[] { "license", "network", "connection", "timeout", "server", "subscription", "activation", "FlexNet" },
            Severity = Severity.High,
            FixSuggestion = "تحقق من الاتصال بالشبكة وصلاحية الترخيص",
            FixSuggestionEn = "Check network connection and license validity"
        },
        new CorrelationRule
        {
            Id = "ADDIN-GROUP",
            RootCause = "Add-in/Plugin Conflict",
            RootCauseAr = "تعارض في الإضافات (Plugins)",
            Categories = new[] { "Add-in", "ObjectARX", "LISP", "Dynamo", "iLogic" },
            Indicators = new[] { "add-in", "plugin", "extension", "load failed", "assembly", "ObjectARX", "netload", "AppDomain", "module" },
            Severity = Severity.High,
            FixSuggestion = "شغّل البرنامج بدون إضافات (/nologo) وفعّلها واحدة واحدة",
            FixSuggestionEn = "Start without add-ins and enable them one by one"
        },
        new CorrelationRule
        {
            Id = "STARTUP-GROUP",
            RootCause = "Startup/Loading Failure",
            RootCauseAr = "فشل في بدء تشغيل البرنامج",
            Categories = new[] { "Startup", "SlowStart", "SlowOpen" },
            Indicators = new[] { "startup", "initialize", "loading", "splash", "profile", "CUIx", "support path", "trusted" },
            Severity = Severity.High,
            FixSuggestion = "أعد تعيين إعدادات المستخدم أو استخدم Reset Settings",
            FixSuggestionEn = "Reset user settings or use Reset Settings utility"
        },
        new CorrelationRule
        {
            Id = "PRINT-GROUP",
            RootCause = "Printing/Plotting Issue",
            RootCauseAr = "مشكلة في الطباعة",
            Categories = new[] { "Print", "PDF", "DWF", "Layout", "Viewport" },
            Indicators = new[] { "plot", "print", "spooler", "printer", "PDF", "DWF", "CTB", "STB", "page setup" },
            Severity = Severity.Medium,
            FixSuggestion = "تحقق من إعدادات الطابعة وملفات CTB/STB",
            FixSuggestionEn = "Check printer settings and CTB/STB files"
        },
        new CorrelationRule
        {
            Id = "XREF-GROUP",
            RootCause = "External Reference Issue",
            RootCauseAr = "مشكلة في المراجع الخارجية (XREFs)",
            Categories = new[] { "XREF", "ExtRef", "Link", "DataShortcut" },
            Indicators = new[] { "XREF", "external reference", "unresolved", "reference", "link", "data shortcut", "relative path", "missing" },
            Severity = Severity.Medium,
            FixSuggestion = "تحقق من مسارات المراجع واستخدم مسارات نسبية",
            FixSuggestionEn = "Check reference paths and use relative paths"
        },
        new CorrelationRule
        {
            Id = "PERFORMANCE-GROUP",
            RootCause = "General Performance Degradation",
            RootCauseAr = "تدهور عام في الأداء",
            Categories = new[] { "Performance", "Selection", "Undo", "Purge", "Regen" },
            Indicators = new[] { "slow", "performance", "regen", "lag", "freeze", "long operation", "timeout", "unresponsive" },
            Severity = Severity.Medium,
            FixSuggestion = "نظّف الملف بـ PURGE و AUDIT، وقلّل الطبقات المرئية",
            FixSuggestionEn = "Clean file with PURGE and AUDIT, reduce visible layers"
        },
        // Revit-specific correlations
        new CorrelationRule
        {
            Id = "REVIT-CENTRAL-GROUP",
            RootCause = "Central Model / Worksharing Issue",
            RootCauseAr = "مشكلة في النموذج المركزي والمشاركة",
            Categories = new[] { "Worksharing", "Sync", "Workset", "Coordination" },
            Indicators = new[] { "central model", "worksharing", "sync", "workset", "borrow", "ownership", "central" },
            Severity = Severity.Critical,
            FixSuggestion = "تحقق من الاتصال بالسيرفر وحاول Sync with Central",
            FixSuggestionEn = "Check server connection and try Sync with Central"
        },
        new CorrelationRule
        {
            Id = "REVIT-FAMILY-GROUP",
            RootCause = "Family Loading/Editing Issue",
            RootCauseAr = "مشكلة في تحميل أو تعديل العائلات",
            Categories = new[] { "Family", "FamilyLoad", "FamilyEditor", "Nested" },
            Indicators = new[] { "family", "load family", "nested", "family editor", "type catalog" },
            Severity = Severity.Medium,
            FixSuggestion = "راجع العائلات المتداخلة ونظّف الغير مستخدمة",
            FixSuggestionEn = "Review nested families and purge unused ones"
        },
        // Civil 3D-specific correlations
        new CorrelationRule
        {
            Id = "C3D-SURFACE-GROUP",
            RootCause = "Surface/Corridor Calculation Issue",
            RootCauseAr = "مشكلة في حسابات السطوح والكوريدور",
            Categories = new[] { "Surface", "Corridor", "SurfaceBuild", "CorridorRebuild", "SurfaceEdit", "CorridorTarget" },
            Indicators = new[] { "surface", "corridor", "TIN", "triangulation", "rebuild", "region", "assembly" },
            Severity = Severity.High,
            FixSuggestion = "أعد بناء السطح، وتحقق من إعدادات الكوريدور",
            FixSuggestionEn = "Rebuild surface and check corridor settings"
        },
        // Inventor-specific correlations
        new CorrelationRule
        {
            Id = "INVENTOR-ASSEMBLY-GROUP",
            RootCause = "Assembly/Constraint Issue",
            RootCauseAr = "مشكلة في التجميع أو القيود",
            Categories = new[] { "Assembly", "Constraint", "AssemblyConstraint", "Joint", "Contact", "InterferenceCheck" },
            Indicators = new[] { "assembly", "constraint", "joint", "interference", "degrees of freedom", "grounded" },
            Severity = Severity.Medium,
            FixSuggestion = "راجع القيود وأزل المتعارضة، واستخدم Interference Check",
            FixSuggestionEn = "Review constraints, remove conflicts, use Interference Check"
        },
    };

    /// <summary>
    /// Correlate issues and group them by root cause
    /// </summary>
    public CorrelationResult Correlate(List<DetectedIssue> issues)
    {
        // Null and empty input both return an empty result with zero counts, so ReductionPercent
        // reads 0.
        if (issues == null || !issues.Any())
        {
            return new CorrelationResult
            {
                Groups = new List<CorrelatedGroup>(),
                UngroupedIssues = new List<DetectedIssue>(),
                OriginalCount = 0,
                GroupedCount = 0
            };
        }

        // GroupedCount stays unset here and is filled in only after both grouping passes.
        var result = new CorrelationResult
        {
            OriginalCount = issues.Count,
            Groups = new List<CorrelatedGroup>(),
            UngroupedIssues = new List<DetectedIssue>()
        };

        // Claims are tracked by ProblemId rather than by object, so every issue sharing an
        // already-claimed id is also treated as claimed.
        var assignedIssueIds = new HashSet<string>();

        // Apply correlation rules
        foreach (var rule in Rules)
        {
            // The claimed-id check comes before MatchesRule, so issues taken by earlier rules are
            // never retested.
            var matchingIssues = issues.Where(i =>
                !assignedIssueIds.Contains(i.ProblemId) &&
                MatchesRule(i, rule)
            ).ToList();

            // With a single match nothing is claimed, so that issue stays free for later rules and
            // for the time-based pass.
            if (matchingIssues.Count >= 2) // Only group if 2+ related issues
            {
                // Severity and dates come from the member issues: CombinedSeverity is the highest
                // member severity, and FirstSeen and LastSeen are the earliest and latest values,
                // with LINQ skipping nulls.
                var group = new CorrelatedGroup
                {
                    GroupId = rule.Id,
                    RootCause = rule.RootCause,
                    RootCauseAr = rule.RootCauseAr,
                    Issues = matchingIssues,
                    CombinedSeverity = matchingIssues.Max(i => i.Severity),
                    TotalOccurrences = matchingIssues.Sum(i => i.OccurrenceCount),
                    Confidence = CalculateGroupConfidence(matchingIssues, rule),
                    FixSuggestion = rule.FixSuggestion,
                    FixSuggestionEn = rule.FixSuggestionEn,
                    FirstSeen = matchingIssues.Min(i => i.FirstSeen),
                    LastSeen = matchingIssues.Max(i => i.LastSeen)
                };

                result.Groups.Add(group);
                foreach (var issue in matchingIssues)
                {
                    assignedIssueIds.Add(issue.ProblemId);
                }
            }
        }

        // Time-based correlation: Issues that occurred at same time
        var remainingIssues = issues.Where(i => !assignedIssueIds.Contains(i.ProblemId)).ToList();
        // Only issues no rule claimed reach the temporal pass, so one issue never appears in both
        // a rule group and a time group.
        var timeBasedGroups = FindTemporalCorrelations(remainingIssues);

        foreach (var group in timeBasedGroups)
        {
            result.Groups.Add(group);
            foreach (var issue in group.Issues)
            {
                assignedIssueIds.Add(issue.ProblemId);
            }
        }

        // Collect ungrouped issues
        result.UngroupedIssues = issues.Where(i => !assignedIssueIds.Contains(i.ProblemId)).ToList();
        // GroupedCount holds the number of groups, not the number of issues inside them.
        // ReductionPercent depends on that.
        result.GroupedCount = result.Groups.Count;

        // Sort groups by severity and confidence
        result.Groups = result.Groups
            .OrderByDescending(g => g.CombinedSeverity)
            .ThenByDescending(g => g.Confidence)
            .ThenByDescending(g => g.TotalOccurrences)
            .ToList();

        Logger.Info($"Correlation: {issues.Count} issues → {result.Groups.Count} groups + {result.UngroupedIssues.Count} ungrouped");

        // Groups come back ordered by CombinedSeverity, then Confidence, then TotalOccurrences,
        // all descending. UngroupedIssues keep their input order.
        return result;
    }

    /// <summary>
    /// Merge correlated groups back into issues with combined information
    /// </summary>
    public List<DetectedIssue> MergeCorrelatedIssues(CorrelationResult correlation)
    {
        // The output holds one entry per group plus every ungrouped issue, so its length equals
        // GroupedCount plus UngroupedIssues.Count.
        var issues = new List<DetectedIssue>();

        // Add merged issues from groups
        foreach (var group in correlation.Groups)
        {
            // Use the most severe/most frequent issue as the representative
            var primaryIssue = group.Issues
                .OrderByDescending(i => i.Severity)
                .ThenByDescending(i => i.OccurrenceCount)
                .First();

            // Enhance it with group information
            primaryIssue.Source = $"Correlated ({group.Issues.Count} related)";
            // The representative is the member with the highest severity, with ties going to the
            // highest OccurrenceCount. Its own count is replaced by the group total, so the counts
            // of the other members are not lost when they are dropped.
            primaryIssue.OccurrenceCount = group.TotalOccurrences;
            // The representative's Confidence is replaced by the group's, which ranges from 0.5 to
            // 0.98 for rule groups and from 0.7 to 0.8 for time groups.
            primaryIssue.Confidence = group.Confidence;

            // Each group's Issues list is never empty, so First above always finds an element.
            issues.Add(primaryIssue);
        }

        // Add ungrouped issues
        issues.AddRange(correlation.UngroupedIssues);

        return issues;
    }

    /// <summary>
    /// The three checks run in order and the first hit returns true. Only the category check is an
    /// exact comparison. Both other checks are case-insensitive substring searches, so a short
    /// token such as "GC" or "3D" matches inside any longer text that contains it.
    /// </summary>
    private bool MatchesRule(DetectedIssue issue, CorrelationRule rule)
    {
        // Check category match
        if (issue.Problem?.Category != null &&
            rule.Categories.Any(c => c.Equals(issue.Problem.Category, StringComparison.OrdinalIgnoreCase)))
        {
            // Category match: the issue's problem category equals one of the rule's Categories,
            // ignoring case.
            return true;
        }

        // Check indicator match in pattern
        if (issue.MatchedPattern != null &&
            rule.Indicators.Any(ind => issue.MatchedPattern.Contains(ind, StringComparison.OrdinalIgnoreCase)))
        {
            // Indicator match: any rule keyword appears anywhere in MatchedPattern. For example, a
            // pattern mentioning "print spooler" hits PRINT-GROUP through "print".
            return true;
        }

        // Check category name within problem ID
        if (issue.ProblemId != null &&
            rule.Categories.Any(c => issue.ProblemId.Contains(c, StringComparison.OrdinalIgnoreCase)))
        {
            // Fallback: a category name inside the id, for example "Print" inside an id like
            // "X-PRINT-01", ties the issue to that rule.
            return true;
        }

        return false;
    }

    /// <summary>
    /// The score is a base of 0.5 plus three capped bonuses. The issue-count bonus is 0.05 each,
    /// capped at 0.2, so it maxes out at 4 issues. The occurrence bonus is 0.02 each, capped at
    /// 0.15, so it maxes out at 8 occurrences. The time-span bonus is up to 0.15. Worked example: 3
    /// issues, 5 occurrences and a 2-hour span give 0.5 + 0.15 + 0.10 + 0.10 = 0.85.
    /// </summary>
    private double CalculateGroupConfidence(List<DetectedIssue> issues, CorrelationRule rule)
    {
        // Base confidence from rule match
        double baseConfidence = 0.5;

        // Higher confidence with more related issues
        baseConfidence += Math.Min(0.2, issues.Count * 0.05);

        // Higher confidence with more total occurrences
        var totalOccurrences = issues.Sum(i => i.OccurrenceCount);
        // Occurrence counts are summed across all members, so a single noisy issue can fill this
        // bonus by itself.
        baseConfidence += Math.Min(0.15, totalOccurrences * 0.02);

        // Temporal proximity bonus (issues occurred close together)
        var timedIssues = issues.Where(i => i.FirstSeen.HasValue && i.LastSeen.HasValue).ToList();
        // The span bonus needs at least two issues that have both timestamps. Issues missing
        // either timestamp are ignored here, but they still count toward the two bonuses above.
        if (timedIssues.Count >= 2)
        {
            var firstOccurrence = timedIssues.Min(i => i.FirstSeen!.Value);
            var lastOccurrence = timedIssues.Max(i => i.LastSeen!.Value);
            // The span runs from the earliest FirstSeen to the latest LastSeen among the timed
            // issues, not between consecutive issues.
            var spanHours = (lastOccurrence - firstOccurrence).TotalHours;

            if (spanHours < 1) baseConfidence += 0.15; // Within an hour
            else if (spanHours < 24) baseConfidence += 0.1; // Within a day
            else if (spanHours < 72) baseConfidence += 0.05; // Within 3 days
        }

        // All bonuses at their limits add up to 1.0, which this cap trims to 0.98.
        return Math.Min(0.98, baseConfidence);
    }

    /// <summary>
    /// Issues without a LastSeen value are dropped before sorting, so they can never join a time
    /// group.
    /// </summary>
    private List<CorrelatedGroup> FindTemporalCorrelations(List<DetectedIssue> issues)
    {
        var groups = new List<CorrelatedGroup>();
        var used = new HashSet<string>();

        // Group issues that occurred within 30 minutes of each other
        var sorted = issues.Where(i => i.LastSeen.HasValue && !used.Contains(i.ProblemId)).OrderBy(i => i.LastSeen!.Value).ToList();

        // Sorting by LastSeen lets the inner loop stop at the first issue that is too late.
        for (int i = 0; i < sorted.Count; i++)
        {
            // Issues clustered around an earlier anchor are skipped both as anchors and as
            // members.
            if (used.Contains(sorted[i].ProblemId)) continue;

            var cluster = new List<DetectedIssue> { sorted[i] };

            for (int j = i + 1; j < sorted.Count; j++)
            {
                if (used.Contains(sorted[j].ProblemId)) continue;

                // The 30-minute window is measured from the anchor sorted[i], not from the
                // previous member. For example, issues at 0, 20 and 45 minutes give the cluster
                // {0, 20}, and the issue at 45 then starts its own cluster.
                var timeDiff = (sorted[j].LastSeen!.Value - sorted[i].LastSeen!.Value).TotalMinutes;
                if (timeDiff <= 30)
                {
                    cluster.Add(sorted[j]);
                }
                else
                {
                    // Since the list is sorted, every later issue is also more than 30 minutes
                    // past the anchor.
                    break; // No more issues in range
                }
            }

            // Only create group if 2+ issues clustered together
            if (cluster.Count >= 2)
            {
                // The GroupId carries the anchor's LastSeen to the minute in yyyyMMdd-HHmm form.
                // Confidence is 0.6 plus 0.05 per member, capped at 0.2, so two issues give 0.7
                // and four or more give 0.8.
                var group = new CorrelatedGroup
                {
                    GroupId = $"TEMPORAL-{sorted[i].LastSeen:yyyyMMdd-HHmm}",
                    RootCause = "Multiple issues occurred simultaneously",
                    RootCauseAr = "عدة مشاكل حدثت في نفس الوقت",
                    Issues = cluster,
                    CombinedSeverity = cluster.Max(c => c.Severity),
                    TotalOccurrences = cluster.Sum(c => c.OccurrenceCount),
                    Confidence = 0.6 + Math.Min(0.2, cluster.Count * 0.05),
                    FixSuggestion = "راجع المشاكل معاً - قد يكون لها سبب مشترك",
                    FixSuggestionEn = "Review these issues together - they may share a common cause",
                    FirstSeen = cluster.Min(c => c.FirstSeen),
                    LastSeen = cluster.Max(c => c.LastSeen)
                };

                // A one-issue cluster is discarded and its issue stays unused, so it can still
                // join a cluster anchored later.
                groups.Add(group);
                foreach (var issue in cluster)
                {
                    used.Add(issue.ProblemId);
                }
            }
        }

        return groups;
    }
}

/// <summary>
/// Correlation rule definition
/// </summary>
public class CorrelationRule
{
    /// <summary>
    /// Id becomes the GroupId of any group the rule forms.
    /// </summary>
    public string Id { get; set; }
    public string RootCause { get; set; }
    /// <summary>
    /// The "Ar" suffix marks the Arabic text and "En" marks the English text. Note that
    /// FixSuggestion, which has no suffix, holds the Arabic fix while RootCause holds the English
    /// cause.
    /// </summary>
    public string RootCauseAr { get; set; }
    /// <summary>
    /// Categories are compared exactly, ignoring case, against the problem category, and are also
    /// searched for as substrings of the ProblemId.
    /// </summary>
    public string[] Categories { get; set; }
    /// <summary>
    /// Indicators are searched for as case-insensitive substrings of the issue's MatchedPattern.
    /// </summary>
    public string[] Indicators { get; set; }
    /// <summary>
    /// Correlate does not read this value. A group's severity comes from its member issues instead.
    /// </summary>
    public Severity Severity { get; set; }
    public string FixSuggestion { get; set; }
    public string FixSuggestionEn { get; set; }
}

/// <summary>
/// Group of correlated issues
/// </summary>
public class CorrelatedGroup
{
    /// <summary>
    /// For a rule group this is the rule Id. For a time group it is "TEMPORAL-" plus the anchor's
    /// minute timestamp.
    /// </summary>
    public string GroupId { get; set; }
    public string RootCause { get; set; }
    public string RootCauseAr { get; set; }
    /// <summary>
    /// Correlate fills this with at least two issues. MergeCorrelatedIssues relies on that when it
    /// calls First.
    /// </summary>
    public List<DetectedIssue> Issues { get; set; } = new();
    public Severity CombinedSeverity { get; set; }
    public int TotalOccurrences { get; set; }
    /// <summary>
    /// Rule groups score between 0.5 and 0.98, and time groups between 0.7 and 0.8.
    /// </summary>
    public double Confidence { get; set; }
    public string FixSuggestion { get; set; }
    public string FixSuggestionEn { get; set; }
    /// <summary>
    /// FirstSeen and LastSeen stay null when no member has the matching timestamp.
    /// </summary>
    public DateTime? FirstSeen { get; set; }
    public DateTime? LastSeen { get; set; }

    /// <summary>
    /// Display name combining root cause and count
    /// </summary>
    public string DisplayName => $"{RootCauseAr} ({Issues.Count} مشاكل مترابطة)";
}

/// <summary>
/// Result of correlation analysis
/// </summary>
public class CorrelationResult
{
    public int OriginalCount { get; set; }
    /// <summary>
    /// This is the number of groups produced, not the number of issues they hold.
    /// </summary>
    public int GroupedCount { get; set; }
    /// <summary>
    /// This is the share of entries saved by reporting groups instead of issues. For example, 10
    /// issues forming 2 groups with 3 left ungrouped give (1 - 5/10) * 100 = 50. The cast truncates
    /// toward zero, and OriginalCount of zero gives 0.
    /// </summary>
    public int ReductionPercent => OriginalCount > 0
        ? (int)((1 - (double)(GroupedCount + UngroupedIssues.Count) / OriginalCount) * 100)
        : 0;
    public List<CorrelatedGroup> Groups { get; set; } = new();
    public List<DetectedIssue> UngroupedIssues { get; set; } = new();
}
