using CADHealthMonitor.Core;
using CADHealthMonitor.Core.Detection;
using CADHealthMonitor.Core.Diagnostics;
using CADHealthMonitor.Core.Models;

namespace CADHealthMonitor.Tests;

/// <summary>Detection and the background monitor, with the local application data folder in a temp folder.</summary>
public class ProductDetectionTests : IDisposable
{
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
        Assert.Empty(new ProductDetector().DetectInstalledProducts());

        var folder = Path.Combine(_appData.Path, @"Autodesk\AutoCAD");
        var cer = Path.Combine(_appData.Path, @"Autodesk\CER");
        Directory.CreateDirectory(folder);
        Directory.CreateDirectory(cer);
        File.WriteAllText(Path.Combine(folder, "session.log"), "started");
        File.WriteAllText(Path.Combine(cer, "CERLog_1.txt"), "Error Type: Access Violation\nError Description: crash in REGEN\n");
        File.WriteAllText(Path.Combine(cer, "acad.dmp"), "MDMP");

        // Civil 3D and Inventor list the shared CER folder too; Revit has no folder here.
        var detector = new ProductDetector();
        var products = detector.DetectInstalledProducts();
        Assert.Equal(new[] { AutodeskProduct.AutoCAD, AutodeskProduct.Civil3D, AutodeskProduct.Inventor }, products.Select(p => p.Product));
        var product = products[0];
        Assert.Equal(folder, product.LogPath);
        Assert.Equal(new[] { "CERLog_1.txt", "acad.dmp", "session.log" }, detector.GetLogFiles(product, 30).Select(l => l.FileName).Order(StringComparer.Ordinal));

        var engine = new DiagnosticEngine("en");
        await engine.InitializeAsync();
        var report = await engine.RunAnalysisAsync(product);
        Assert.Contains(report.DetectedIssues, i => i.ProblemId == "ACAD-005");
    }

    [Fact]
    public void GetLogFilesKeepsRecentLogsNewestFirst()
    {
        var folder = Path.Combine(_appData.Path, "logs");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        var files = new[] { ("old.log", -40), ("newer.txt", -2), ("sub/newest.err", -1), ("notes.md", -1) };
        foreach (var (name, days) in files)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, "x");
            File.SetLastWriteTime(path, DateTime.Now.AddDays(days));
        }

        var product = new InstalledProduct { Product = AutodeskProduct.Inventor, LogPath = folder };
        var logs = new ProductDetector().GetLogFiles(product, 30);

        Assert.Equal(new[] { "newest.err", "newer.txt" }, logs.Select(l => l.FileName));
        Assert.All(logs, l => Assert.Equal(AutodeskProduct.Inventor, l.Product));
    }

    [Fact]
    public async Task MonitorAlertsOnRecentFatalErrorOnly()
    {
        var log = Path.Combine(CreateRevitLogFolder(), "session.log");

        File.WriteAllText(log, "[INFO] Model opened\n[INFO] Saved\n");
        var (clean, cleanAlerts) = await CheckOnce();
        Assert.True(clean.Success);
        Assert.Equal(1, clean.ProductsChecked);
        Assert.Empty(cleanAlerts);

        File.WriteAllText(log, "[INFO] Model opened\n[ERROR] FATAL ERROR: Revit has encountered a serious error\n");
        var (result, alerts) = await CheckOnce();
        Assert.True(result.HasAlerts);
        var alert = Assert.Single(alerts);
        Assert.Equal("Critical", alert.Severity);
        Assert.Contains("FATAL ERROR", alert.Detail);
    }

    private static async Task<(MonitorCheckResult, List<MonitorAlertEventArgs>)> CheckOnce()
    {
        using var monitor = new BackgroundMonitor();
        var alerts = new List<MonitorAlertEventArgs>();
        monitor.AlertRaised += (_, e) => alerts.Add(e);
        return (await monitor.CheckNowAsync(), alerts);
    }
}
