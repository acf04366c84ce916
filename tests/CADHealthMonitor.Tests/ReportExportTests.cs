using CADHealthMonitor.Core.Diagnostics;
using CADHealthMonitor.Core.Models;
using CADHealthMonitor.Core.Reports;
using PdfSharpCore.Pdf.IO;

namespace CADHealthMonitor.Tests;

public class ReportExportTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>A report built by hand with the given number of detected issues.</summary>
    private static DiagnosticReport Report(int issues) => new()
    {
        ReportId = "RPT-TEST-0001",
        GeneratedAt = new DateTime(2025, 3, 1, 10, 30, 0),
        Language = "en",
        ProductInfo = new InstalledProduct { Product = AutodeskProduct.AutoCAD, ProductName = "AutoCAD", Version = "2025" },
        HealthSummary = new HealthSummary { HealthScore = 58, Status = HealthStatus.Warning },
        DetectedIssues = Enumerable.Range(1, issues).Select(i => new DetectedIssue
        {
            ProblemId = $"TEST_MEMORY_{i}",
            Problem = new Problem { Id = $"TEST_MEMORY_{i}", Product = "AutoCAD", Severity = "High", Category = "Memory" },
            Severity = Severity.High,
            Translation = new ProblemTranslation { Title = $"نفاد الذاكرة {i}", Description = "نفدت ذاكرة البرنامج أثناء إعادة توليد الرسم." },
            TranslationEn = new ProblemTranslation { Title = $"Out of memory {i}", Description = "The program ran out of memory while regenerating a large drawing with many external references." }
        }).ToList(),
        ImmediateActions = { new ActionItem { Title = "احفظ نسخة آمنة فوراً", TitleEn = "Save a safe copy immediately" } },
        PreventiveActions = { new ActionItem { Title = "أغلق البرامج الأخرى", TitleEn = "Close other programs" } },
        SystemDiagnostics = new SystemDiagnosticResult
        {
            Checks =
            {
                new SystemCheck { Id = "SYS-001", Name = "الذاكرة", NameEn = "Free memory", Status = CheckStatus.Warning, Severity = CheckSeverity.High,
                    Message = "الذاكرة منخفضة", MessageEn = "Only 2 GB of memory is free", FixSuggestion = "أغلق البرامج", FixSuggestionEn = "Close other programs" },
                new SystemCheck { Id = "SYS-002", Name = "القرص", NameEn = "Disk space", Status = CheckStatus.Passed, Severity = CheckSeverity.Low,
                    Message = "المساحة كافية", MessageEn = "Enough disk space" }
            },
            Summary = new SystemDiagnosticSummary { TotalChecks = 2, PassedCount = 1, WarningCount = 1 }
        }
    };

    private int PdfPages(DiagnosticReport report)
    {
        string path = Path.Combine(_dir.Path, "report.pdf");
        new PdfReportGenerator().SavePdfReport(report, path, "en");
        Assert.StartsWith("%PDF", File.ReadAllText(path));
        return PdfReader.Open(path, PdfDocumentOpenMode.Import).PageCount;
    }

    [Fact]
    public void PdfOpensAndRunsToMorePagesForManyIssues()
    {
        int few = PdfPages(Report(1));
        Assert.True(few >= 1);
        Assert.True(PdfPages(Report(12)) > few);
    }
}
