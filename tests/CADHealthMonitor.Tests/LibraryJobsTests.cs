/*
 * Exercises the Core classes that keep their own state or do a job of their own: report history,
 * description drafts, user settings, crash reports, auto-fix cleanup and the translation
 * validator's templates. Several tests write through one instance and then create a fresh
 * instance, to show the data was saved and is read back. An AppDataScope wraps each test, and its
 * Path serves as a scratch folder for install folders, exports and copied data. The local
 * application data folder is sent to a temp folder for the whole run through XDG_DATA_HOME, so the
 * settings and history files never land in the real profile.
 */
using System.Text.Json;
using CADHealthMonitor.Core;
using System.Text.Json.Nodes;
using CADHealthMonitor.Core.Fixes;
using CADHealthMonitor.Core.KnowledgeBase;
using CADHealthMonitor.Core.Models;
using CADHealthMonitor.Core.Reports;

namespace CADHealthMonitor.Tests;

/// <summary>The public classes of Core that do jobs of their own, each through its own calls.</summary>
public class LibraryJobsTests : IDisposable
{
    private readonly AppDataScope _appData = new();

    public void Dispose() => _appData.Dispose();

    /// <summary>
    /// A minimal Revit report. The issue count sets how many detected issues it has, which
    /// IssuesChange compares.
    /// </summary>
    private static DiagnosticReport Report(string id, int score, int issues) => new()
    {
        ReportId = id,
        GeneratedAt = DateTime.Now,
        ProductInfo = new InstalledProduct { Product = AutodeskProduct.Revit, ProductName = "Revit", Version = "2025" },
        HealthSummary = new HealthSummary { HealthScore = score, Status = HealthStatus.Warning },
        DetectedIssues = Enumerable.Range(0, issues).Select(i => new DetectedIssue { ProblemId = $"RVT-00{i}" }).ToList()
    };

    [Fact]
    public void ReportHistoryKeepsSnapshotsNewestFirstAndShowsTheTrend()
    {
        var history = new ReportHistory();
        history.SaveSnapshot(Report("OLD", 60, 3));
        history.SaveSnapshot(Report("NEW", 80, 1));

        var reloaded = new ReportHistory();
        // Snapshots come back newest first, and the product filter ignores case, so "revit" finds
        // them.
        Assert.Equal(new[] { "NEW", "OLD" }, reloaded.GetRecent().Select(s => s.ReportId));
        Assert.Equal(new[] { "NEW", "OLD" }, reloaded.GetByProduct("revit").Select(s => s.ReportId));
        Assert.Empty(reloaded.GetByProduct("Inventor"));

        var trend = reloaded.CompareLast("Revit")!;
        Assert.True(trend.HasPrevious);
        // The score rises from 60 to 80, giving +20, and the issues drop from 3 to 1, giving -2; a
        // 20-point rise counts as StrongImprovement.
        Assert.Equal(20, trend.ScoreChange);
        Assert.Equal(-2, trend.IssuesChange);
        Assert.Equal(TrendDirection.StrongImprovement, trend.Trend);
        // A product with no snapshots still gets a trend object, with HasPrevious false.
        Assert.False(reloaded.CompareLast("Inventor")!.HasPrevious);

        var stats = reloaded.GetStats();
        // The average is (60 + 80) / 2 = 70, and the best and worst are the two scores themselves.
        Assert.Equal((2, 70, 80, 60, "Revit"), (stats.TotalReports, stats.AverageScore, stats.BestScore, stats.WorstScore, stats.MostAnalyzedProduct));

        reloaded.Clear();
        Assert.Empty(new ReportHistory().GetRecent());
    }

    [Fact]
    public void DraftIsSavedLoadedAndCleared()
    {
        using (var drafts = new DraftManager())
        {
            // A whitespace-only description saves nothing, so Load returns null.
            drafts.Update("   ", "Revit");
            drafts.SaveNow();
            Assert.Null(drafts.Load());

            drafts.Update("البرنامج بيقفل فجأة", "Revit");
            drafts.SaveNow();
        }

        // A fresh manager reads the draft that the disposed one saved.
        using var next = new DraftManager();
        var draft = next.Load();
        Assert.Equal("البرنامج بيقفل فجأة", draft?.UserDescription);
        Assert.Equal("Revit", draft?.SelectedProduct);

        next.Clear();
        Assert.Null(new DraftManager().Load());
    }

    [Fact]
    public void SettingsAreSavedResetAndFallBackToDocuments()
    {
        // Current is one shared instance, so later lines read changes made through this variable.
        var settings = UserSettings.Current;
        settings.Language = "de";
        settings.DefaultDaysBack = 7;
        settings.Save();

        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CADHealthMonitor", "settings.json");
        var saved = JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(file))!;
        Assert.Equal(("de", 7), (saved.Language, saved.DefaultDaysBack));

        settings.ResetToDefaults();
        // Resetting restores Arabic and 30 days and also writes them to the settings file.
        Assert.Equal(("ar", 30), (UserSettings.Current.Language, UserSettings.Current.DefaultDaysBack));
        Assert.Equal("ar", JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(file))!.Language);

        UserSettings.Current.ReportOutputFolder = _appData.Path;
        Assert.Equal(_appData.Path, UserSettings.Current.GetReportOutputPath());
        // A folder that doesn't exist makes GetReportOutputPath fall back to My Documents.
        UserSettings.Current.ReportOutputFolder = Path.Combine(_appData.Path, "missing");
        Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), UserSettings.Current.GetReportOutputPath());
    }

    [Fact]
    public void CrashReportsAreCapturedListedCountedAndExported()
    {
        // Initialize is called before any capture.
        CrashReportCollector.Initialize();
        string? id;
        try { throw new InvalidOperationException("analysis broke", new IOException("disk gone")); }
        catch (Exception ex) { id = CrashReportCollector.CaptureCrashReport(ex, "Test", "Revit"); }
        // A plain error event is stored as a report too, with Type "ErrorEvent" and its context.
        CrashReportCollector.CaptureErrorEvent("export failed", "Warning", "Export");

        var reports = CrashReportCollector.GetRecentReports();
        Assert.Equal(2, reports.Count);
        var crash = Assert.Single(reports, r => r.Id == id);
        Assert.Equal("System.IO.IOException", crash.Error?.InnerError?.Type);
        Assert.Contains(reports, r => r.Error?.Type == "ErrorEvent" && r.Context == "Export");

        var summary = CrashReportCollector.GetSummary();
        // Both reports were made moments ago, so both count in the last 24 hours.
        Assert.Equal((2, 2), (summary.TotalCrashes, summary.Last24Hours));

        var exported = CrashReportCollector.ExportAllReports(Path.Combine(_appData.Path, "export.json"));
        Assert.Contains(id!, File.ReadAllText(exported!));
    }

    [Fact]
    public async Task AutoFixOffersFixesByCategoryAndCleansOnlyOldTempFiles()
    {
        var installDir = Path.Combine(_appData.Path, "Revit 2025");
        var product = new InstalledProduct { Product = AutodeskProduct.Revit, ProductName = "Revit", Version = "2025", InstallPath = installDir };
        // The category doubles as the problem id, which is enough for choosing fixes by category.
        DetectedIssue Issue(string category, Severity severity) =>
            new() { ProblemId = category, Severity = severity, Problem = new Problem { Id = category, Category = category } };

        var engine = new AutoFixEngine();
        var cleanupOnly = engine.GetAvailableFixes(new List<DetectedIssue>(), product).Select(f => f.Id);
        // With no issues, only the three cleanup fixes are offered, in this order.
        Assert.Equal(new[] { "CLEAN-TEMP", "CLEAN-LOG-CACHE", "CLEAN-FONT-CACHE" }, cleanupOnly);

        // GPU and Corruption issues add their own fixes, and the spooler fix isn't among them.
        var fixes = engine.GetAvailableFixes(new List<DetectedIssue> { Issue("GPU", Severity.High), Issue("Corruption", Severity.Critical) }, product).Select(f => f.Id).ToList();
        Assert.Contains("RESET-GRAPHICS", fixes);
        Assert.Contains("CLEAN-BACKUP-FILES", fixes);
        Assert.Contains("RESET-USER-PROFILE", fixes);
        Assert.DoesNotContain("RESTART-SPOOLER", fixes);

        var temp = Directory.CreateDirectory(Path.Combine(installDir, "Temp")).FullName;
        var oldFile = Path.Combine(temp, "old.tmp");
        var newFile = Path.Combine(temp, "new.tmp");
        File.WriteAllText(oldFile, "old");
        File.WriteAllText(newFile, "new");
        // One file is ten days old and the other was just written, so the cleanup must delete by
        // age.
        File.SetLastWriteTime(oldFile, DateTime.Now.AddDays(-10));
        var cleanTemp = engine.GetAvailableFixes(new List<DetectedIssue>(), product).First(f => f.Id == "CLEAN-TEMP");

        // A dry-run engine counts one file to delete and leaves it in place.
        var preview = await new AutoFixEngine(dryRun: true).ExecuteFixAsync(cleanTemp, product);
        Assert.True(preview.IsDryRun);
        Assert.Equal("1", preview.Details["FilesToDelete"]);
        Assert.True(File.Exists(oldFile));

        // The real run deletes only the old file.
        var result = await engine.ExecuteFixAsync(cleanTemp, product);
        Assert.True(result.Success);
        Assert.False(File.Exists(oldFile));
        Assert.True(File.Exists(newFile));
    }

    [Fact]
    public void TranslationValidatorReportsAMissingTranslationAndWritesItsTemplate()
    {
        var data = Path.Combine(_appData.Path, "Data");
        // Copies every shipped JSON file and keeps the Locales subfolder, so only the Spanish copy
        // is edited.
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Data"), "*.json", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(data, Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "Data"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        var es = Path.Combine(data, "Locales", "es.json");
        var locale = JsonNode.Parse(File.ReadAllText(es))!;
        locale["translations"]!.AsObject().Remove("RVT-002");
        File.WriteAllText(es, locale.ToJsonString());

        var validator = new TranslationValidator(data);
        var report = validator.Validate();
        // Only the Spanish locale misses RVT-002; German misses nothing.
        Assert.Equal(new[] { "RVT-002" }, report.Languages["es"].MissingProblemTranslations);
        Assert.Empty(report.Languages["de"].MissingProblemTranslations);

        // The template path comes back with an entry for the missing id. A language with nothing
        // missing gets null and no template.
        var template = validator.GenerateTranslationTemplate("es", Path.Combine(_appData.Path, "template_es.json"));
        Assert.NotNull(JsonNode.Parse(File.ReadAllText(template!))!["translations"]!["RVT-002"]);
        Assert.Null(validator.GenerateTranslationTemplate("de", Path.Combine(_appData.Path, "template_de.json")));
    }
}
