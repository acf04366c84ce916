/*
 * Checks which Autodesk products are detected from log folders under a temporary local application
 * data folder, which log files are read for them, and what the background monitor raises. The
 * `_appData` scope points the application data folder at a fresh temp folder when the test
 * instance is built. It restores the previous folder in `Dispose`, so each test starts from an
 * empty folder and every later step reads only the files that test writes. The first test also
 * feeds a detected product through `DiagnosticEngine` to show that detection and analysis fit
 * together.
 */
using CADHealthMonitor.Core;
using CADHealthMonitor.Core.Detection;
using CADHealthMonitor.Core.Diagnostics;
using CADHealthMonitor.Core.Models;

namespace CADHealthMonitor.Tests;

/// <summary>Detection and the background monitor, with the local application data folder in a temp folder.</summary>
public class ProductDetectionTests : IDisposable
{
    /// <summary>
    /// Built with each test instance, so every test gets its own empty folder as the application
    /// data folder until `Dispose` runs.
    /// </summary>
    private readonly AppDataScope _appData = new();

    public void Dispose() => _appData.Dispose();

    private string CreateRevitLogFolder()
    {
        var folder = Path.Combine(_appData.Path, @"Autodesk\Revit");
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public async Task DetectsOnlyProductsWhoseLogFolderExistsAndReadsAllTheirFolders()
    {
        // Nothing is created yet, so an empty application data folder must yield no products at
        // all.
        Assert.Empty(new ProductDetector().DetectInstalledProducts());

        var folder = Path.Combine(_appData.Path, @"Autodesk\AutoCAD");
        var cer = Path.Combine(_appData.Path, @"Autodesk\CER");
        Directory.CreateDirectory(folder);
        Directory.CreateDirectory(cer);
        File.WriteAllText(Path.Combine(folder, "session.log"), "started");
        // The CER log carries an error type and description line, and the dump only starts with
        // the "MDMP" header text, so the files are small but have content to scan.
        File.WriteAllText(Path.Combine(cer, "CERLog_1.txt"), "Error Type: Access Violation\nError Description: crash in REGEN\n");
        File.WriteAllText(Path.Combine(cer, "acad.dmp"), "MDMP");
        var c3d = Path.Combine(_appData.Path, @"Autodesk\C3D");
        Directory.CreateDirectory(c3d);
        File.WriteAllText(Path.Combine(c3d, "c3d.log"), "FATAL ERROR: corridor rebuild\n");

        // Civil 3D and Inventor list the shared CER folder too; Revit has no folder here.
        var detector = new ProductDetector();
        var products = detector.DetectInstalledProducts();
        // Only AutoCAD and Civil 3D get folders of their own here, yet Inventor is found too,
        // through the shared CER folder; the order of the list is asserted as well.
        Assert.Equal(new[] { AutodeskProduct.AutoCAD, AutodeskProduct.Civil3D, AutodeskProduct.Inventor }, products.Select(p => p.Product));
        var product = products[0];
        // The first product's `LogPath` is its own folder, not the shared CER folder it also
        // reads.
        Assert.Equal(folder, product.LogPath);
        // The names are sorted ordinally before comparing, because all three files have nearly the
        // same write time; ordinal order puts "CERLog_1.txt" first since uppercase 'C' sorts
        // before lowercase 'a'.
        Assert.Equal(new[] { "CERLog_1.txt", "acad.dmp", "session.log" }, detector.GetLogFiles(product, 30).Select(l => l.FileName).Order(StringComparer.Ordinal));
        // c3d.log matches both "*.log" and "c3d*.log" and is listed once.
        Assert.Equal(new[] { "CERLog_1.txt", "c3d.log" }, detector.GetLogFiles(products[1], 30).Select(l => l.FileName).Order(StringComparer.Ordinal));

        var engine = new DiagnosticEngine("en");
        await engine.InitializeAsync();
        var report = await engine.RunAnalysisAsync(product);
        // The AutoCAD product found above is analysed, and ACAD-005 must be among the issues
        // raised from these files.
        Assert.Contains(report.DetectedIssues, i => i.ProblemId == "ACAD-005");
    }

    [Fact]
    public void GetLogFilesKeepsRecentLogsNewestFirst()
    {
        var folder = Path.Combine(_appData.Path, "logs");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        // Day offsets are relative to now: "old.log" falls outside the 30-day window, "notes.md"
        // is recent but of a type not read, and "sub/newest.err" shows that subfolders are
        // searched.
        var files = new[] { ("old.log", -40), ("newer.txt", -2), ("sub/newest.err", -1), ("notes.md", -1) };
        foreach (var (name, days) in files)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, "x");
            // The write time is back-dated after writing, since writing the file stamps it with
            // the current time.
            File.SetLastWriteTime(path, DateTime.Now.AddDays(days));
        }

        var product = new InstalledProduct { Product = AutodeskProduct.Inventor, LogPath = folder };
        var logs = new ProductDetector().GetLogFiles(product, 30);

        // Newest first: -1 day before -2 days, and `FileName` holds just the name, without the
        // "sub" folder.
        Assert.Equal(new[] { "newest.err", "newer.txt" }, logs.Select(l => l.FileName));
        // Each entry carries the product it was read for, here the one passed in.
        Assert.All(logs, l => Assert.Equal(AutodeskProduct.Inventor, l.Product));
    }

    [Fact]
    public async Task MonitorAlertsOnNewFatalErrorsOnly()
    {
        var log = Path.Combine(CreateRevitLogFolder(), "session.log");
        // The monitor is disposed at the end of the test by `using`.
        using var monitor = new BackgroundMonitor();
        var alerts = new List<MonitorAlertEventArgs>();
        monitor.AlertRaised += (_, e) => alerts.Add(e);

        File.WriteAllText(log, "[INFO] Model opened\n[INFO] Saved\n");
        // A log with only info lines gives a successful check of the one product whose folder
        // exists, Revit, and raises no alert.
        var clean = await monitor.CheckNowAsync();
        Assert.True(clean.Success);
        Assert.Equal(1, clean.ProductsChecked);
        Assert.Empty(alerts);

        foreach (var line in new[] { "[ERROR] FATAL ERROR: Revit has encountered a serious error", "Unhandled Exception: System.NullReferenceException" })
        {
            // Alerts are cleared on each pass, so the single alert asserted below belongs to the
            // line just appended.
            alerts.Clear();
            File.AppendAllText(log, line + "\n");
            // Stamped with the precise time: the file system's clock is coarser than DateTime.Now.
            File.SetLastWriteTime(log, DateTime.Now);
            // The earlier fatal line is still in the file, yet only one alert comes, so the
            // monitor reports only lines added since its last check.
            Assert.True((await monitor.CheckNowAsync()).HasAlerts);
            var alert = Assert.Single(alerts);
            Assert.Equal("Critical", alert.Severity);
            // `Detail` is the matching line itself, without the trailing newline.
            Assert.Equal(line, alert.Detail);
        }
    }
}
