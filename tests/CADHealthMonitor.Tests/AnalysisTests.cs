/*
 * Runs the diagnostic engine end to end on the mock products and checks the reports it builds:
 * detected issues with English titles, fourteen system checks, a health score under 90, immediate
 * and preventive actions, a confidence score and a ranked most likely cause. Each test that
 * analyses builds its own engine through StartEngine, which awaits InitializeAsync before any
 * RunAnalysisAsync call. Other tests cover the crash log read by an adapter, keyword extraction
 * and matching for an Arabic, an English and a blank description, the ranker's credit for a match
 * made through a translated title, and cancelling a run while a second run is refused as busy.
 */
using CADHealthMonitor.Core.Adapters;
using CADHealthMonitor.Core.Diagnostics;
using CADHealthMonitor.Core.Models;
using CADHealthMonitor.Core.Testing;
using CADHealthMonitor.Core.TextAnalysis;

namespace CADHealthMonitor.Tests;

/// <summary>The analysis as the main window runs it, on demo mode's products.</summary>
public class AnalysisTests : IDisposable
{
    /// <summary>
    /// xUnit builds a fresh instance of the class for each test, so the mock products are generated
    /// anew every time; the crash log test reads a file under one product's LogPath.
    /// </summary>
    private readonly List<InstalledProduct> _demo = MockDataGenerator.GenerateMockProducts();

    /// <summary>
    /// Runs after each test and removes what the generator left behind.
    /// </summary>
    public void Dispose() => MockDataGenerator.CleanUp();

    /// <summary>
    /// The language picks the language of each issue's Translation in the report; the Arabic test
    /// relies on this.
    /// </summary>
    private static async Task<DiagnosticEngine> StartEngine(string language = "en")
    {
        var engine = new DiagnosticEngine(language);
        await engine.InitializeAsync();
        return engine;
    }

    /// <summary>
    /// Single throws when no demo product has this display name, or when several do, so a renamed
    /// product fails here.
    /// </summary>
    private InstalledProduct Demo(string displayName) => _demo.Single(p => p.DisplayName == displayName);

    [Fact]
    public async Task DemoProductsAreAnalysedIntoReports()
    {
        var engine = await StartEngine();
        var reports = new Dictionary<string, DiagnosticReport>();
        foreach (var product in _demo)
            reports[product.DisplayName] = await engine.RunAnalysisAsync(product, "Revit crashes suddenly, out of memory", daysBack: 30);

        foreach (var name in new[] { "Revit 2025", "Civil 3D 2025", "Inventor 2025" })
        {
            var report = reports[name];
            Assert.NotEmpty(report.DetectedIssues);
            Assert.All(report.DetectedIssues, i => Assert.NotNull(i.TranslationEn?.Title));
            Assert.Equal(14, report.SystemDiagnostics!.Checks.Count);
            var summary = report.HealthSummary;
            // The score must stay between 0 and 89 and the status must not be Excellent, because
            // the demo products are built to show problems.
            Assert.InRange(summary.HealthScore, 0, 89);
            Assert.NotEqual(HealthStatus.Excellent, summary.Status);
            Assert.True(summary.CriticalCount + summary.HighCount > 0);
            Assert.NotEmpty(report.ImmediateActions);
            Assert.NotEmpty(report.PreventiveActions);
            // The English run's translated actions carry their own English title.
            Assert.All(report.ImmediateActions, a => Assert.Equal(a.TitleEn, a.Title));
            Assert.InRange(report.Confidence!.Score, 50, 98);
            Assert.NotNull(report.RootCauseRanking?.MostLikelyCause);
        }

        // The older demo product must score healthier than the newer one on the same input.
        Assert.True(reports["Revit 2024"].HealthSummary.HealthScore > reports["Revit 2025"].HealthSummary.HealthScore);
        Assert.Contains(reports["Revit 2025"].DetectedIssues, i => i.Problem?.Category == "Workset");
    }

    [Fact]
    public void DemoCrashReportsReadAsCrashReports()
    {
        var cer = Path.Combine(Demo("Civil 3D 2025").LogPath!, "CERLog_Civil3D.txt");
        var entries = new Civil3DAdapter().ParseLogFile(new LogFile { FilePath = cer, FileName = "CERLog_Civil3D.txt" });

        Assert.Equal("Access Violation: crash during corridor model rebuild operation", entries[0].Message);
    }

    [Fact]
    public async Task DescriptionsInArabicAndEnglishAreMatchedWithTheLogs()
    {
        var engine = await StartEngine("ar");
        var revit = Demo("Revit 2025");

        var arabic = await engine.RunAnalysisAsync(revit, "البرنامج طار مني وشاشة زرقاء");
        Assert.Contains(arabic.UserDescription!.ExtractedKeywords, k => k.Keyword == "شاشة زرقاء");
        Assert.True(arabic.MatchAnalysis!.MatchScore > 0);
        // The pattern is the Unicode Arabic block, U+0600 to U+06FF, and the match must appear in
        // the first issue's title.
        Assert.Matches("[\u0600-\u06FF]", arabic.DetectedIssues[0].Translation!.Title);

        var english = await engine.RunAnalysisAsync(revit, "Sync with central fails and it crashes");
        Assert.Contains(english.UserDescription!.ExtractedKeywords, k => k.Category == KeywordCategory.Crash);
        Assert.Contains(english.MatchAnalysis!.MatchItems, m => m.IsMatched);

        // A whitespace-only description yields no UserDescription, and the match analysis still
        // exists with score 0 and level None.
        var blank = await engine.RunAnalysisAsync(revit, "   ");
        Assert.Null(blank.UserDescription);
        Assert.Equal((0, MatchLevel.None), (blank.MatchAnalysis!.MatchScore, blank.MatchAnalysis.MatchLevel));
    }

    [Fact]
    public void RankerCreditsADescriptionMatchedThroughATranslatedProblem()
    {
        var issue = new DetectedIssue
        {
            ProblemId = "RVT-001",
            Severity = Severity.Critical,
            OccurrenceCount = 1,
            LastSeen = DateTime.Now,
            MatchedPattern = "heap exhausted",
            Problem = new Problem { Id = "RVT-001", Category = "Memory", Indicators = { "out of memory" } },
            Translation = new ProblemTranslation { Id = "RVT-001", Title = "Revit ran out of memory" }
        };
        var analyzer = new TextAnalyzer();
        // The word "memory" does not occur in the matched pattern, so any match has to come
        // through the problem's category, its indicator or its translated title.
        var match = analyzer.CompareWithDetectedIssues(analyzer.AnalyzeUserInput("memory")!, new() { issue }, new SessionContext());

        // The ranker receives the match result, and this is how the user's description feeds
        // UserMatchScore.
        var ranked = new RootCauseRanker().Rank(new() { issue }, match, new SessionContext());

        // The match item shows the translated title with a check mark in front.
        Assert.Equal("✓ Revit ran out of memory", match.MatchItems.Single().KnowledgeBaseMatch);
        Assert.True(ranked.MostLikelyCause!.Factors.UserMatchScore > 0.3);
    }

    [Fact]
    public async Task CancelEndsTheRunAndASecondRunMeanwhileIsBusy()
    {
        var engine = await StartEngine();
        var product = Demo("Inventor 2025");
        using var cts = new CancellationTokenSource();
        DiagnosticReport? busy = null;
        // At 20 percent the handler starts a second run, blocks on its Result and then cancels the
        // first run. The test expects the second run to return the busy report at once, while the
        // first is still running.
        engine.ProgressChanged += (_, e) =>
        {
            if (e.PercentComplete != 20) return;
            busy = engine.RunAnalysisAsync(product).Result;
            cts.Cancel();
        };

        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => engine.RunAnalysisAsync(product, null, 30, cts.Token));

        // The busy report is marked by ReportId "BUSY" and a health score of -1.
        Assert.Equal(("BUSY", -1), (busy!.ReportId, busy.HealthSummary.HealthScore));
        // The running flag must be cleared even when the run ends by cancellation.
        Assert.False(engine.IsAnalysisRunning);
    }
}
