/*
 * Runs each export format through the generators on reports of demo products and checks what the
 * saved files hold: HTML, text, JSON, Excel and PDF. `Analyse` runs a `DiagnosticEngine` in the
 * chosen language on a demo product, with German user text as its description. It then sets both
 * the report's language and the shared `AppLanguage.Current` to that language, which the
 * generators follow. `Save` writes HTML, text and JSON through `ReportGenerator` and reads the
 * file back as text. The workbook and PDF tests call their own generators and open the result with
 * ClosedXML and PdfSharpCore.
 */
using System.Text.Json;
using CADHealthMonitor.Core.Diagnostics;
using CADHealthMonitor.Core.Models;
using CADHealthMonitor.Core.Reports;
using CADHealthMonitor.Core.Testing;
using ClosedXML.Excel;
using PdfSharpCore.Pdf.IO;

namespace CADHealthMonitor.Tests;

/// <summary>
/// The five export formats, through the generators as the main window's export calls them, on
/// reports of demo products analysed in German.
/// </summary>
public class ReportExportTests : IDisposable
{
    private readonly TempDir _dir = new();
    /// <summary>
    /// Demo products are generated for each test instance, and `Dispose` calls
    /// `MockDataGenerator.CleanUp` to undo them.
    /// </summary>
    private readonly List<InstalledProduct> _demo = MockDataGenerator.GenerateMockProducts();

    public void Dispose()
    {
        MockDataGenerator.CleanUp();
        // `AppLanguage.Current` is static, so it is set back to "ar" to keep a German or Spanish
        // value from reaching later tests.
        AppLanguage.Current = "ar";
        _dir.Dispose();
    }

    private async Task<DiagnosticReport> Analyse(string product = "Revit 2025", string lang = "de")
    {
        var engine = new DiagnosticEngine(lang);
        await engine.InitializeAsync();
        // `Single` throws unless exactly one demo product has this display name.
        var report = await engine.RunAnalysisAsync(_demo.Single(p => p.DisplayName == product), "Revit stürzt ab");
        // As the export does: the report and the app follow the language shown.
        report.Language = AppLanguage.Current = lang;
        return report;
    }

    private string Save(DiagnosticReport report, ReportFormat format)
    {
        // The file name takes the enum name as its extension, for example "report.Html".
        var path = Path.Combine(_dir.Path, $"report.{format}");
        new ReportGenerator().SaveReport(report, path, format);
        return File.ReadAllText(path);
    }

    [Fact]
    public async Task HtmlHoldsProductScoreAndIssuesInTheShownLanguage()
    {
        var report = await Analyse();
        var html = Save(report, ReportFormat.Html);

        Assert.Contains("Revit", html);
        Assert.Contains(report.HealthSummary.HealthScore.ToString(), html);
        Assert.Contains(report.DetectedIssues[0].Translation!.Title, html);
        // The German label for the restart step appears inside a `strong` element.
        Assert.Contains("<strong>Neu starten</strong>", html);

        report.Language = AppLanguage.Current = "es";
        // After switching to Spanish and dropping the system summary, the HTML still renders and
        // shows the Spanish label, so the text follows the language at export time.
        report.SystemDiagnostics!.Summary = null;
        Assert.Contains("<strong>Reiniciar</strong>", Save(report, ReportFormat.Html));
    }

    [Fact]
    public async Task TextHoldsProductScoreAndIssues()
    {
        var report = await Analyse();
        var text = Save(report, ReportFormat.Text);

        Assert.Contains("Revit", text);
        Assert.Contains(report.HealthSummary.HealthScore.ToString(), text);
        Assert.Contains(report.DetectedIssues[0].Translation!.Title, text);

        report.SystemDiagnostics!.Summary = null;
        // The text export must still list the first issue when the system check summary is null.
        Assert.Contains(report.DetectedIssues[0].Translation!.Title, Save(report, ReportFormat.Text));
    }

    [Fact]
    public async Task JsonParsesBackToTheSameReport()
    {
        var report = await Analyse();
        using var json = JsonDocument.Parse(Save(report, ReportFormat.Json));

        // The JSON uses the C# property names as they stand, so "ReportId" and "DetectedIssues"
        // can be read back directly.
        Assert.Equal(report.ReportId, json.RootElement.GetProperty("ReportId").GetString());
        Assert.Equal(report.DetectedIssues.Count, json.RootElement.GetProperty("DetectedIssues").GetArrayLength());
    }

    [Fact]
    public async Task WorkbookHoldsScoreAndIssues()
    {
        var report = await Analyse();
        var path = Path.Combine(_dir.Path, "report.xlsx");
        new ExcelReportGenerator().SaveExcelReport(report, path);

        using var workbook = new XLWorkbook(path);
        // Gathers the formatted text of every used cell on every sheet, so the checks below do not
        // depend on the layout.
        var cells = workbook.Worksheets.SelectMany(w => w.CellsUsed()).Select(c => c.GetFormattedString()).ToList();
        Assert.Contains(cells, c => c.Contains(report.HealthSummary.HealthScore.ToString()));
        // The first issue may appear by its id or by its translated title.
        Assert.Contains(cells, c => c.Contains(report.DetectedIssues[0].ProblemId) || c.Contains(report.DetectedIssues[0].Translation!.Title));
        // This needs a whole cell equal to the German step text, not just a cell containing it.
        Assert.Contains("Alle 4 Stunden neu starten", cells);
    }

    [Fact]
    public async Task WorkbookOfAFailedAnalysisOpens()
    {
        var engine = new DiagnosticEngine("en");
        await engine.InitializeAsync();
        // The handler throws when progress reaches 90 percent; the await below still returns a
        // report, so the engine turns the failure into a report rather than passing the exception
        // on.
        engine.ProgressChanged += (_, e) => { if (e.PercentComplete == 90) throw new IOException("disk gone"); };
        var report = await engine.RunAnalysisAsync(_demo.Single(p => p.DisplayName == "Revit 2025"));
        var path = Path.Combine(_dir.Path, "failed.xlsx");

        new ExcelReportGenerator().SaveExcelReport(report, path);

        // A failed analysis has no confidence value, and its workbook must still open and show the
        // "ANALYSIS-ERROR" marker.
        Assert.Null(report.Confidence);
        using var workbook = new XLWorkbook(path);
        Assert.Contains(workbook.Worksheets.SelectMany(w => w.CellsUsed()), c => c.GetFormattedString().Contains("ANALYSIS-ERROR"));
    }

    [Fact]
    public async Task PdfOfAnAnalysedReportOpens()
    {
        var report = await Analyse();
        // Runs twice: first with the real summary, then with the summary removed.
        foreach (var summary in new[] { report.SystemDiagnostics!.Summary, null })
        {
            // A report with checks and no summary still draws.
            report.SystemDiagnostics.Summary = summary;
            var path = Path.Combine(_dir.Path, "report.pdf");
            new PdfReportGenerator().SavePdfReport(report, path, "de");

            // Reading the file as text is enough to see the "%PDF" header that every PDF file
            // starts with.
            Assert.StartsWith("%PDF", File.ReadAllText(path));
            // Opening in import mode parses the whole document, and it must hold at least one
            // page.
            Assert.True(PdfReader.Open(path, PdfDocumentOpenMode.Import).PageCount >= 1);
        }
    }
}
