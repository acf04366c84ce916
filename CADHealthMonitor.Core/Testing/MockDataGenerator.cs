/*
 * Builds a throwaway demo set of four installed products on disk and returns matching
 * InstalledProduct records. GenerateMockProducts resets a folder under the system temp path, then
 * CreateMockProduct writes one install directory per product with placeholder binaries, a version
 * file and the log texts from the private generator methods. The base path and the active flag are
 * static state shared by both public methods. CleanUp deletes that folder and clears the flag, and
 * GenerateMockProducts calls it first, so repeated runs replace rather than accumulate files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CADHealthMonitor.Core.Models;

namespace CADHealthMonitor.Core.Testing;

public static class MockDataGenerator
{
    /// <summary>
    /// Null until the first GenerateMockProducts call, so calling CleanUp before that only clears
    /// the flag and deletes nothing.
    /// </summary>
    private static string _mockBasePath;
    /// <summary>
    /// Set true only after all four products are written, and cleared by every CleanUp call.
    /// </summary>
    private static bool _isActive;
    public static bool IsActive => _isActive;

    public static List<InstalledProduct> GenerateMockProducts()
    {
        _mockBasePath = Path.Combine(Path.GetTempPath(), "AHM_DemoMode");
        // Removes the previous run's folder before recreating it, so stale logs from an earlier
        // session cannot appear next to the new ones. This also leaves IsActive false until
        // generation finishes.
        CleanUp();
        Directory.CreateDirectory(_mockBasePath);

        var products = new List<InstalledProduct>();

        // Revit 2025 with crashes
        products.Add(CreateMockProduct(AutodeskProduct.Revit, "Revit", "2025", GenerateRevitLogs()));
        // Revit 2024 with fewer issues
        products.Add(CreateMockProduct(AutodeskProduct.Revit, "Revit", "2024", GenerateRevitOlderLogs()));
        // Civil 3D with surface failures
        products.Add(CreateMockProduct(AutodeskProduct.Civil3D, "Civil 3D", "2025", GenerateCivil3DLogs()));
        // Inventor with graphics/assembly issues
        products.Add(CreateMockProduct(AutodeskProduct.Inventor, "Inventor", "2025", GenerateInventorLogs()));

        _isActive = true;
        return products;
    }

    /// <summary>
    /// Deletes the whole demo tree recursively. Any exception is swallowed, so a locked file can
    /// leave part of the folder behind without an error, while IsActive is still reset to false.
    /// </summary>
    public static void CleanUp()
    {
        _isActive = false;
        if (!string.IsNullOrEmpty(_mockBasePath) && Directory.Exists(_mockBasePath))
        {
            try { Directory.Delete(_mockBasePath, true); }
            catch { /* best effort */ }
        }
    }

    /// <summary>
    /// Requires _mockBasePath to be set already, so only GenerateMockProducts should call it. The
    /// install folder is named from name and version, for example "Civil 3D 2025", with a Logs
    /// subfolder that becomes LogPath.
    /// </summary>
    private static InstalledProduct CreateMockProduct(AutodeskProduct productType, string name, string version, Dictionary<string, string> logFiles)
    {
        var installDir = Path.Combine(_mockBasePath, $"{name} {version}");
        var logDir = Path.Combine(installDir, "Logs");
        Directory.CreateDirectory(installDir);
        // Creating logDir would also create installDir, so the earlier call is redundant but
        // harmless.
        Directory.CreateDirectory(logDir);

        // The executable and library files hold only the text "MOCK", so they exist on disk but
        // cannot run or load.
        File.WriteAllText(Path.Combine(installDir, $"{name}.exe"), "MOCK");
        File.WriteAllText(Path.Combine(installDir, $"{name}.dll"), "MOCK");
        File.WriteAllText(Path.Combine(installDir, "version.txt"), $"{name} {version} (Demo)");

        // Deconstructs each dictionary entry into file name and content. An existing file of the
        // same name is overwritten.
        foreach (var (fileName, content) in logFiles)
        {
            var filePath = Path.Combine(logDir, fileName);
            File.WriteAllText(filePath, content);
            // Next(1, 48) excludes the upper bound, so each log's modified time falls 1 to 47
            // whole hours before now. For example, a draw of 5 gives now minus 5 hours.
            File.SetLastWriteTime(filePath, DateTime.Now.AddHours(-new Random().Next(1, 48)));
        }

        // LastUsed is fixed at two hours before the call, independent of the randomized log
        // timestamps.
        return new InstalledProduct
        {
            Product = productType,
            ProductName = name,
            Version = version,
            InstallPath = installDir,
            LogPath = logDir,
            LastUsed = DateTime.Now.AddHours(-2)
        };
    }

    #region Mock Log Content Generators

    /// <summary>
    /// Revit 2025 gets three files: two journals and a crash report. Each verbatim interpolated
    /// string begins with a line break, so every file starts with an empty line. The dates inside
    /// the text are computed when this method runs, in yyyy-MM-dd HH:mm:ss format.
    /// </summary>
    private static Dictionary<string, string> GenerateRevitLogs()
    {
        return new Dictionary<string, string>
        {
            ["journal.0001.txt"] = $@"
Revit 2025 Build: 25.0.1.100
Session Start: {DateTime.Now.AddHours(-3):yyyy-MM-dd HH:mm:ss}
[INFO] Loading central model: Project_Tower_A.rvt
[INFO] Model loaded successfully (1.2 GB)
[WARNING] out of memory — System memory critically low during model load
[ERROR] FATAL ERROR: Revit has encountered a serious error and needs to close
[ERROR] Exception: System.OutOfMemoryException
[ERROR] Stack: at Autodesk.Revit.DB.Document.LoadModel()
[INFO] Attempting to save recovery file...
[WARNING] Revit has encountered serious performance degradation
[INFO] Recovery file saved: Project_Tower_A_recover.rvt
[ERROR] sync failed — Unable to synchronize with central model
[ERROR] central file error — The central model is locked by another user
[WARNING] relinquish failed — Cannot relinquish elements
[INFO] Session ended abnormally
",
            ["journal.0002.txt"] = $@"
Revit 2025 Build: 25.0.1.100
Session Start: {DateTime.Now.AddHours(-8):yyyy-MM-dd HH:mm:ss}
[INFO] Opening family: Custom_Door.rfa
[WARNING] corrupt model — Family file appears to be damaged
[ERROR] invalid file — Cannot read family definition
[ERROR] graphics error — DirectX device lost
[WARNING] Graphics driver crash detected
[INFO] Switching to software rendering
[ERROR] link error — External reference 'Structure.rvt' not found
[WARNING] link failed — Cannot resolve linked model path
[INFO] Session end
",
            ["CERLog_Revit.txt"] = $@"
Crash Event Report - Revit 2025
Date: {DateTime.Now.AddHours(-1):yyyy-MM-dd HH:mm:ss}
Product: Revit 2025
Error: FATAL ERROR — Unhandled Exception
Module: RevitCore.dll
Offset: 0x0045A3B2
Memory Usage: 7.6 GB / 7.9 GB (96%)
GPU: Intel(R) UHD Graphics 620
Description: Application terminated unexpectedly during rendering operation
Crash dump written to: CrashDump_Revit_001.dmp
"
        };
    }

    /// <summary>
    /// A single journal dated three days back, containing one warning and no ERROR lines, so this
    /// product has the lightest log content of the four.
    /// </summary>
    private static Dictionary<string, string> GenerateRevitOlderLogs()
    {
        return new Dictionary<string, string>
        {
            ["journal.0001.txt"] = $@"
Revit 2024 Build: 24.0.5.200
Session Start: {DateTime.Now.AddDays(-3):yyyy-MM-dd HH:mm:ss}
[INFO] Loading project: Hospital_Wing_B.rvt
[WARNING] Performance degradation detected
[INFO] Model loaded (800 MB)
[INFO] Normal session — no errors
[INFO] Session end
"
        };
    }

    /// <summary>
    /// Three Civil 3D files: a session log, a surface-processing log and a crash report, with
    /// embedded times between two and five hours before generation.
    /// </summary>
    private static Dictionary<string, string> GenerateCivil3DLogs()
    {
        return new Dictionary<string, string>
        {
            ["civil3d.log"] = $@"
Civil 3D 2025 Log
Session: {DateTime.Now.AddHours(-5):yyyy-MM-dd HH:mm:ss}
[INFO] Opening drawing: Highway_Project_101.dwg
[INFO] Loading surface data...
[ERROR] surface error — Failed to build surface from point group
[ERROR] surface failed — Triangulation error at coordinate (45023.5, 12098.3)
[WARNING] corridor error — Cannot rebuild corridor model
[ERROR] corridor failed — Invalid assembly reference at Station 5+200
[WARNING] alignment error — Broken alignment geometry detected
[ERROR] alignment failed — Spiral parameter out of range
[INFO] Attempting surface rebuild...
[ERROR] profile error — Profile view data corrupted
[ERROR] profile failed — Cannot compute vertical geometry
[WARNING] crash detected — AutoCAD has stopped working
[ERROR] FATAL ERROR: Unhandled Access Violation
[INFO] Error report generated
",
            ["c3d_surface.log"] = $@"
Civil 3D Surface Processing Log
Date: {DateTime.Now.AddHours(-2):yyyy-MM-dd HH:mm:ss}
[INFO] Processing terrain surface: Existing_Ground
[WARNING] Large dataset: 2.3 million points
[ERROR] error — Memory allocation failed during surface computation
[ERROR] crash — Process terminated due to insufficient resources
[WARNING] Surface styles may need rebuilding
[INFO] Backup surface data saved
",
            ["CERLog_Civil3D.txt"] = $@"
Crash Event Report - Civil 3D 2025
Date: {DateTime.Now.AddHours(-4):yyyy-MM-dd HH:mm:ss}
Product: AutoCAD Civil 3D 2025
Error Type: Access Violation
Module: AeccDbMgd.dll  
Memory Usage: 7.1 GB / 7.9 GB (90%)
Error Description: crash during corridor model rebuild operation
"
        };
    }

    /// <summary>
    /// Two Inventor files, a session log and a performance log, whose embedded times are six and
    /// three hours before generation.
    /// </summary>
    private static Dictionary<string, string> GenerateInventorLogs()
    {
        return new Dictionary<string, string>
        {
            ["Inventor.log"] = $@"
Inventor 2025 Session Log
Start: {DateTime.Now.AddHours(-6):yyyy-MM-dd HH:mm:ss}
[INFO] Opening assembly: Engine_Assembly_V3.iam
[INFO] Loading 347 components...
[WARNING] assembly error — Missing component reference: Gasket_Custom_v2.ipt
[ERROR] assembly failed — Cannot resolve component path
[ERROR] constraint error — Over-constrained assembly detected
[WARNING] constraint failed — Redundant constraints on Shaft_Main
[WARNING] graphics error — OpenGL rendering failure
[ERROR] graphics failed — Shader compilation error
[ERROR] corruption detected — Assembly file header invalid
[ERROR] corruption error — Binary data stream corrupted at offset 0x4F2A
[WARNING] crash — Inventor is not responding
[ERROR] error — Unhandled exception in assembly solver
[INFO] Auto-save triggered
",
            ["InventorPerf.log"] = $@"
Inventor Performance Monitor
Date: {DateTime.Now.AddHours(-3):yyyy-MM-dd HH:mm:ss}
[WARNING] High memory usage: 6.8 GB
[WARNING] Assembly rebuild time: 45 seconds (threshold: 10s)
[ERROR] error — Design accelerator calculation timeout
[WARNING] iLogic rule execution failed
[ERROR] failed — Export to STEP format incomplete
[INFO] 12 suppressed components
"
        };
    }

    #endregion
}
