using CADHealthMonitor.Core.Models;

namespace CADHealthMonitor.Core.Diagnostics;

/// <summary>
/// مرتّب الأسباب الجذرية
/// Root Cause Ranker - Orders issues by probability of being the root cause
/// </summary>
public class RootCauseRanker
{
    // أوزان عوامل الترتيب / Ranking factor weights
    private const double W_SEVERITY = 0.25;      // خطورة المشكلة
    private const double W_FREQUENCY = 0.20;      // التكرار
    private const double W_RECENCY = 0.20;        // الحداثة
    private const double W_USER_MATCH = 0.25;     // تطابق مع وصف المستخدم
    private const double W_CONTEXT = 0.10;        // سياق الجلسة

    /// <summary>
    /// ترتيب المشاكل حسب احتمالية كونها السبب الجذري
    /// </summary>
    public RankingResult Rank(
        List<DetectedIssue> issues,
        MatchResult? userMatch,
        SessionContext? context,
        int daysAnalyzed = 30)
    {
        if (issues == null || !issues.Any())
        {
            return new RankingResult
            {
                RankedIssues = new List<RankedIssue>(),
                MostLikelyCause = null
            };
        }

        var ranked = new List<RankedIssue>();
        var maxOccurrences = issues.Max(i => i.OccurrenceCount);
        var now = DateTime.Now;

        foreach (var issue in issues)
        {
            var rankedIssue = new RankedIssue
            {
                Issue = issue,
                Factors = new RankingFactors()
            };

            // 1. عامل الخطورة / Severity factor
            rankedIssue.Factors.SeverityScore = issue.Severity switch
            {
                Severity.Critical => 1.0,
                Severity.High => 0.7,
                Severity.Medium => 0.4,
                _ => 0.2
            };

            // 2. عامل التكرار / Frequency factor
            rankedIssue.Factors.FrequencyScore = maxOccurrences > 0
                ? (double)issue.OccurrenceCount / maxOccurrences
                : 0;

            // تعزيز للمشاكل المتكررة جداً / Boost for very frequent issues
            if (issue.OccurrenceCount > 10)
            {
                // The boost is applied after normalising. A count of 20 with a maximum of 40 gives
                // 0.5 × 1.2 = 0.6. An issue at the maximum is capped back to 1.0.
                rankedIssue.Factors.FrequencyScore = Math.Min(1.0, rankedIssue.Factors.FrequencyScore * 1.2);
            }

            // 3. عامل الحداثة / Recency factor
            if (issue.LastSeen.HasValue)
            {
                // A LastSeen in the future gives a negative number of hours, which falls into the
                // first band and scores 1.0.
                var hoursSince = (now - issue.LastSeen.Value).TotalHours;
                rankedIssue.Factors.RecencyScore = hoursSince switch
                {
                    < 1 => 1.0,    // آخر ساعة
                    < 6 => 0.9,    // آخر 6 ساعات
                    < 24 => 0.75,  // آخر يوم
                    < 72 => 0.5,   // آخر 3 أيام
                    < 168 => 0.3,  // آخر أسبوع
                    < 720 => 0.15, // آخر شهر
                    _ => 0.05      // أقدم من شهر
                };
            }
            else
            {
                // Having no timestamp scores the same as being seen 3 to 7 days ago.
                rankedIssue.Factors.RecencyScore = 0.3; // لا يوجد تاريخ
            }

            // 4. عامل تطابق وصف المستخدم / User description match
            rankedIssue.Factors.UserMatchScore = CalculateUserMatchScore(issue, userMatch);

            // 5. عامل السياق / Context factor
            rankedIssue.Factors.ContextScore = CalculateContextScore(issue, context);

            // ── حساب الاحتمالية النهائية / Calculate final probability ──
            rankedIssue.ProbabilityScore =
                (rankedIssue.Factors.SeverityScore * W_SEVERITY) +
                (rankedIssue.Factors.FrequencyScore * W_FREQUENCY) +
                (rankedIssue.Factors.RecencyScore * W_RECENCY) +
                (rankedIssue.Factors.UserMatchScore * W_USER_MATCH) +
                (rankedIssue.Factors.ContextScore * W_CONTEXT);

            // تحويل إلى نسبة مئوية / Convert to percentage
            rankedIssue.ProbabilityPercent = (int)(rankedIssue.ProbabilityScore * 100);

            // تحديد مستوى الاحتمال / Determine likelihood level
            rankedIssue.Likelihood = rankedIssue.ProbabilityPercent switch
            {
                >= 75 => CauseLikelihood.VeryLikely,
                >= 55 => CauseLikelihood.Likely,
                >= 35 => CauseLikelihood.Possible,
                >= 15 => CauseLikelihood.Unlikely,
                _ => CauseLikelihood.VeryUnlikely
            };

            // شرح الترتيب / Ranking explanation
            rankedIssue.Explanation = GenerateExplanation(rankedIssue, "ar");
            // Both languages are built from the same factors and percentage, so their wording
            // always agrees.
            rankedIssue.ExplanationEn = GenerateExplanation(rankedIssue, "en");

            ranked.Add(rankedIssue);
        }

        // ترتيب تنازلي حسب الاحتمالية / Sort descending by probability
        ranked = ranked.OrderByDescending(r => r.ProbabilityScore).ToList();

        // تعيين الترتيب / Assign ranks
        for (int i = 0; i < ranked.Count; i++)
            ranked[i].Rank = i + 1;

        var result = new RankingResult
        {
            RankedIssues = ranked,
            MostLikelyCause = ranked.FirstOrDefault()
        };

        Logger.Info($"Root cause ranking: #{1} = {result.MostLikelyCause?.Issue.ProblemId} ({result.MostLikelyCause?.ProbabilityPercent}%)");
        return result;
    }

    /// <summary>
    /// ترتيب المجموعات المرتبطة
    /// </summary>
    public List<CorrelatedGroup> RankGroups(
        List<CorrelatedGroup> groups,
        MatchResult? userMatch,
        SessionContext? context)
    {
        if (groups == null || !groups.Any())
            return groups!;

        foreach (var group in groups)
        {
            // زيادة الثقة بناءً على عوامل إضافية / Boost confidence
            double boost = 0;

            // الخطورة والعدد الكلي للحوادث في المجموعة / Severity and total occurrences in group
            boost += (int)group.CombinedSeverity / 10.0 * W_SEVERITY;
            // With 20 or more occurrences the frequency part is capped at 1.0. For example, 10
            // occurrences gives 0.5 and adds 0.1.
            var freqScore = Math.Min(1.0, group.TotalOccurrences / 20.0);
            boost += freqScore * W_FREQUENCY;

            // الحداثة / Recency
            if (group.LastSeen.HasValue)
            {
                var hours = (DateTime.Now - group.LastSeen.Value).TotalHours;
                var recency = hours < 24 ? 1.0 : hours < 168 ? 0.5 : 0.2;
                boost += recency * W_RECENCY;
            }

            // عدد المشاكل في المجموعة (المزيد = أكثر ارتباطاً) / More issues = more correlated
            boost += Math.Min(1.0, group.Issues.Count / 5.0) * W_CONTEXT;

            // Groups are changed in place. The earlier Confidence adds only a tenth of its value,
            // and the result is capped at 0.98.
            group.Confidence = Math.Min(0.98, boost + group.Confidence * 0.10);
        }

        // Ties on confidence are broken by severity and then by total occurrences.
        return groups
            .OrderByDescending(g => g.Confidence)
            .ThenByDescending(g => g.CombinedSeverity)
            .ThenByDescending(g => g.TotalOccurrences)
            .ToList();
    }

    // ═══════════════════════════════════════════
    //  Helpers
    // ═══════════════════════════════════════════

    private double CalculateUserMatchScore(DetectedIssue issue, MatchResult? userMatch)
    {
        if (userMatch == null || userMatch.MatchItems == null || !userMatch.MatchItems.Any())
            return 0;

        double score = 0;
        int matchCount = 0;

        foreach (var item in userMatch.MatchItems)
        {
            if (!item.IsMatched)
                continue;

            // هل هذه المشكلة مطابقة لوصف المستخدم؟ / Does this issue match user description?
            if (issue.MatchedPattern != null && item.LogEvidence != null)
            {
                // The comparison works in both directions: the log evidence may contain the
                // pattern, or the pattern may contain the user's phrase, when there is one. Both
                // directions ignore case.
                if (item.LogEvidence.Contains(issue.MatchedPattern, StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrEmpty(item.UserPhrase) && issue.MatchedPattern.Contains(item.UserPhrase, StringComparison.OrdinalIgnoreCase)))
                {
                    // One item can count twice, once here and once for the knowledge-base check
                    // below. The score is capped at the end.
                    matchCount++;
                    score += item.Weight * 0.2;
                }
            }

            // مقارنة مع قاعدة المعرفة / Compare with knowledge base match, which names the issue by
            // its translated title, or by its id when it has no translation
            if (item.KnowledgeBaseMatch != null &&
                item.KnowledgeBaseMatch.Contains(issue.Translation?.Title ?? issue.ProblemId, StringComparison.OrdinalIgnoreCase))
            {
                matchCount++;
                score += item.Weight * 0.3;
            }
        }

        // مكافأة وجود تطابق / Bonus when any match was found
        if (matchCount > 0)
            score += 0.3;

        // مكافأة إضافية إذا كانت نسبة المطابقة الكلية عالية / Boost if overall match is high
        if (userMatch.MatchScore > 70)
            score += 0.10;

        return Math.Min(1.0, score);
    }

    private double CalculateContextScore(DetectedIssue issue, SessionContext? context)
    {
        // A missing context scores 0.3, but a context with nothing relevant scores 0. A missing
        // context therefore ranks slightly higher.
        if (context == null) return 0.3; // قيمة افتراضية / Default

        double score = 0;

        // بناءً على حجم الملف / Based on file size
        if (context.FileSizeMB > 500)
        {
            // ملف ضخم → المشاكل المتعلقة بالأداء/الذاكرة أكثر احتمالاً
            if (issue.Problem?.Category?.Contains("Memory") == true ||
                issue.Problem?.Category?.Contains("Performance") == true ||
                issue.Problem?.Category?.Contains("Crash") == true)
            {
                score += 0.4;
            }
        }

        // بناءً على مدة الجلسة / Based on session duration
        if (context.SessionMinutes > 360) // أكثر من 6 ساعات
        {
            if (issue.Problem?.Category?.Contains("Performance") == true ||
                issue.Problem?.Category?.Contains("Memory") == true)
            {
                score += 0.3;
            }
        }

        // بناءً على الإضافات / Based on add-ins
        if (context.AddinsCount > 5)
        {
            if (issue.Problem?.Category?.Contains("Add-in") == true ||
                issue.Problem?.Category?.Contains("ObjectARX") == true ||
                issue.Problem?.Category?.Contains("LISP") == true)
            {
                score += 0.5;
            }
        }

        // بناءً على XRef / Based on XRef
        if (context.XRefCount > 10)
        {
            if (issue.Problem?.Category?.Contains("XREF") == true ||
                issue.Problem?.Category?.Contains("ExtRef") == true ||
                issue.Problem?.Category?.Contains("Link") == true)
            {
                score += 0.5;
            }
        }

        // بناءً على استخدام الذاكرة / Based on memory usage
        if (context.MemoryUsagePercent > 80)
        {
            if (issue.Problem?.Category?.Contains("Memory") == true)
            {
                score += 0.5;
            }
        }

        // Several context rules can apply to one issue, for example a large file, a long session
        // and high memory use for a Memory issue. That sum of 1.4 is capped at 1.0.
        return Math.Min(1.0, score);
    }

    private string GenerateExplanation(RankedIssue ranked, string lang)
    {
        var parts = new List<string>();
        var factors = ranked.Factors;

        if (lang == "ar")
        {
            // A factor appears in the explanation when it passes these thresholds. Severity
            // qualifies at High or Critical.
            if (factors.SeverityScore >= 0.7)
                parts.Add($"خطورة عالية ({ranked.Issue.Severity})");
            if (factors.FrequencyScore >= 0.5)
                parts.Add($"تكرر {ranked.Issue.OccurrenceCount} مرة");
            if (factors.RecencyScore >= 0.7)
                parts.Add("حدث مؤخراً");
            if (factors.UserMatchScore >= 0.3)
                parts.Add("يتطابق مع وصفك");
            // A missing context defaults to exactly 0.3, so it always adds this phrase.
            if (factors.ContextScore >= 0.3)
                parts.Add("مرتبط بسياق الجلسة");

            return parts.Any()
                ? $"احتمالية {ranked.ProbabilityPercent}% — {string.Join("، ", parts)}"
                : $"احتمالية {ranked.ProbabilityPercent}%";
        }
        else
        {
            if (factors.SeverityScore >= 0.7)
                parts.Add($"high severity ({ranked.Issue.Severity})");
            if (factors.FrequencyScore >= 0.5)
                parts.Add($"occurred {ranked.Issue.OccurrenceCount} times");
            if (factors.RecencyScore >= 0.7)
                parts.Add("happened recently");
            if (factors.UserMatchScore >= 0.3)
                parts.Add("matches your description");
            if (factors.ContextScore >= 0.3)
                parts.Add("related to session context");

            return parts.Any()
                ? $"{ranked.ProbabilityPercent}% probability — {string.Join(", ", parts)}"
                : $"{ranked.ProbabilityPercent}% probability";
        }
    }
}

// ═══════════════════════════════════════════
// النماذج / Models
// ═══════════════════════════════════════════

public class RankedIssue
{
    public int Rank { get; set; }
    public DetectedIssue Issue { get; set; } = null!;
    public double ProbabilityScore { get; set; }
    public int ProbabilityPercent { get; set; }
    public CauseLikelihood Likelihood { get; set; }
    public RankingFactors Factors { get; set; } = null!;
    public string? Explanation { get; set; }
    public string? ExplanationEn { get; set; }
}

public class RankingFactors
{
    public double SeverityScore { get; set; }
    public double FrequencyScore { get; set; }
    public double RecencyScore { get; set; }
    public double UserMatchScore { get; set; }
    public double ContextScore { get; set; }
}

public class RankingResult
{
    public List<RankedIssue> RankedIssues { get; set; } = new();
    public RankedIssue? MostLikelyCause { get; set; }
    /// <summary>
    /// TopCauses holds up to three entries in rank order and builds a new list on each access.
    /// </summary>
    public List<RankedIssue> TopCauses => RankedIssues.Take(3).ToList();
}
