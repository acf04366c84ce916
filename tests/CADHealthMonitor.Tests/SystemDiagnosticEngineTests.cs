/*
 * Runs `SystemDiagnosticEngine` for AutoCAD with the temp, config and data folders (TMPDIR and the
 * two XDG variables) pointed at empty folders of the test's own. The tests check that fourteen
 * checks come back in id order with real machine values, and that the summary agrees with them.
 * They also check that oversized temp and settings folders give warnings, and that one failing
 * check leaves the others running. The constructor saves and overrides the variables, and
 * `Dispose` restores them in the same order. It also resets the static
 * `SystemCheck.CurrentLanguage`, which some tests set to German.
 */
using CADHealthMonitor.Core;
using CADHealthMonitor.Core.Diagnostics;
using CADHealthMonitor.Core.Models;

namespace CADHealthMonitor.Tests;

public class SystemDiagnosticEngineTests : IDisposable
{
    private static readonly string[] Vars = { "TMPDIR", "XDG_CONFIG_HOME", "XDG_DATA_HOME" };
    /// <summary>
    /// Each variable's value is captured before the constructor overrides it; the values are kept
    /// by index, matching `Vars`.
    /// </summary>
    private readonly string?[] _saved = Vars.Select(Environment.GetEnvironmentVariable).ToArray();
    private readonly TempDir _dir = new();

    // Temp and application data folders point at empty folders of the test's own.
    public SystemDiagnosticEngineTests()
    {
        // The logger is initialized before any check runs.
        Logger.Initialize();
        foreach (var name in Vars)
            Environment.SetEnvironmentVariable(name, Directory.CreateDirectory(Path.Combine(_dir.Path, name)).FullName);
    }

    public void Dispose()
    {
        for (var i = 0; i < Vars.Length; i++) Environment.SetEnvironmentVariable(Vars[i], _saved[i]);
        SystemCheck.CurrentLanguage = "ar";
        _dir.Dispose();
    }

    private static Task<SystemDiagnosticResult> Run() => new SystemDiagnosticEngine().RunAllChecksAsync(AutodeskProduct.AutoCAD);

    private static void Sparse(string path, long bytes)
    {
        using var file = File.Create(path);
        // `SetLength` sets the file's size without writing any data, so the multi-gigabyte sizes
        // below need no write time.
        file.SetLength(bytes);
    }

    [Fact]
    public async Task RunsFourteenChecksWithRealValuesAndAMatchingSummary()
    {
        var result = await Run();
        var checks = result.Checks.ToDictionary(c => c.Id);

        // The ids run SYS-001 to SYS-014 in order; the "000" format pads to three digits.
        Assert.Equal(Enumerable.Range(1, 14).Select(i => $"SYS-{i:000}"), result.Checks.Select(c => c.Id));
        var s = result.Summary;
        Assert.Equal((14, result.PassedChecks.Count, result.WarningChecks.Count, result.FailedChecks.Count),
            (s.TotalChecks, s.PassedCount, s.WarningCount, s.FailedCount));
        Assert.Equal(result.Checks.Count(c => c.Status == CheckStatus.Skipped), s.SkippedCount);
        Assert.Equal(result.Checks.Sum(c => c.RiskPoints), s.TotalRiskPoints);
        // The component score is 100 minus the risk points, floored at 0, so 30 points give 70 and
        // 130 give 0.
        Assert.Equal(Math.Max(0, 100 - s.TotalRiskPoints), s.ComponentScore);
        // A passed check carries no risk points and no fix suggestion.
        Assert.All(result.PassedChecks, c => Assert.Equal((0, null), (c.RiskPoints, c.FixSuggestionEn)));

        // The expected RAM total comes from the GC's view of available memory in GiB, rounded to
        // one decimal with "0.#", so 15.96 shows as "16" and 15.64 as "15.6".
        var gcTotal = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024.0 * 1024 * 1024);
        Assert.Equal(Math.Round(gcTotal, 1).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture), checks["SYS-001"].Details["TotalRAM_GB"]);
        Assert.EndsWith("%", checks["SYS-001"].Details["UsedPercent"]);
        Assert.True(double.Parse(checks["SYS-002"].Details["SystemFreeGB"], System.Globalization.CultureInfo.InvariantCulture) > 0);
        // Uptime is whole days: milliseconds since start divided by 86,400,000 ms per day.
        Assert.Equal((Environment.TickCount64 / 86_400_000).ToString(), checks["SYS-012"].Details["UptimeDays"]);
        // The temp folder set up in the constructor is empty, so it measures 0 MB and passes.
        Assert.Equal(("0", CheckStatus.Passed), (checks["SYS-009"].Details["TotalTempSize_MB"], checks["SYS-009"].Status));
        Assert.Equal("0", checks["SYS-014"].Details["FileCount"]);

        // The message is read after the language is set, so `DisplayMessage` follows
        // `CurrentLanguage` when it is read, not when the check ran.
        SystemCheck.CurrentLanguage = "de";
        Assert.Equal("Temporäre Dateien (0 MB) im normalen Bereich", checks["SYS-009"].DisplayMessage);
        Assert.Contains($"von {checks["SYS-001"].Details["TotalRAM_GB"]} GB", checks["SYS-001"].DisplayMessage);

        // Off Windows, nine checks are skipped and add no risk.
        if (!OperatingSystem.IsWindows())
            Assert.All(new[] { "SYS-003", "SYS-004", "SYS-005", "SYS-006", "SYS-007", "SYS-008", "SYS-010", "SYS-011", "SYS-013" },
                id => Assert.Equal((CheckStatus.Skipped, 0), (checks[id].Status, checks[id].RiskPoints)));
    }

    [Fact]
    public async Task LargeTempAndSettingsFoldersWarnAndTempOffersCleanTemp()
    {
        // 3L << 30 bytes is 3 GiB, which the check reports as 3072 MB.
        Sparse(Path.Combine(_dir.Path, "TMPDIR", "big.tmp"), 3L << 30);
        var settings = Directory.CreateDirectory(Path.Combine(_dir.Path, "XDG_CONFIG_HOME", "Autodesk", "AutoCAD 2025")).FullName;
        // 1536L << 20 bytes is 1536 MiB; the hidden file added next brings the count to two, so
        // hidden files are counted too.
        Sparse(Path.Combine(settings, "cache.db"), 1536L << 20);
        File.WriteAllText(Path.Combine(settings, ".hidden"), "x");

        var result = await Run();
        var temp = result.Checks.Single(c => c.Id == "SYS-009");
        var profile = result.Checks.Single(c => c.Id == "SYS-014");

        Assert.Equal((CheckStatus.Warning, "3072", "CLEAN-TEMP"), (temp.Status, temp.Details["TotalTempSize_MB"], temp.AutoFixId));
        Assert.NotNull(temp.FixSuggestion);
        Assert.True(temp.RiskPoints > 0);
        Assert.Equal((CheckStatus.Warning, "1536", "2"), (profile.Status, profile.Details["Size_MB"], profile.Details["FileCount"]));
        // Only the temp check offers an automatic fix; the settings-folder warning does not.
        Assert.Equal(1, result.Summary.AutoFixableCount);
        Assert.True(result.Summary.ComponentScore < 100);
    }

    [Fact]
    public async Task ACheckThatFailsIsAnErrorAndTheOthersStillRun()
    {
        // The temp variable points at a folder that does not exist, so the temp check has nothing
        // to measure.
        Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(_dir.Path, "missing"));

        var result = await Run();

        var temp = result.Checks.Single(c => c.Id == "SYS-009");
        // A check that fails ends as `Error` with no risk points.
        Assert.Equal((CheckStatus.Error, 0), (temp.Status, temp.RiskPoints));
        Assert.Contains("could not run", temp.MessageEn);
        SystemCheck.CurrentLanguage = "de";
        // The error message stays in English even with German selected.
        Assert.Equal(temp.MessageEn, temp.DisplayMessage);
        Assert.Equal(14, result.Checks.Count);
        // All fourteen checks are still present, and the settings check still passes on its empty
        // folder.
        Assert.Equal(CheckStatus.Passed, result.Checks.Single(c => c.Id == "SYS-014").Status);
    }
}
