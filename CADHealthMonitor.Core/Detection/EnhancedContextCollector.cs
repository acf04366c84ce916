/*
 * Gathers a snapshot of the running CAD session and of the host machine. Each step catches its own
 * errors so that a partly filled result is still returned. CollectContext builds a SessionContext
 * from system memory use, the first matching running process, a file path found in the newest
 * product logs, and XREF mentions in those logs. CollectSystemEnvironment builds a
 * SystemEnvironment from RAM, CPU, OS, disk, GPU and screen queries. Helpers return 0, 50 or null
 * instead of throwing, so a failed probe looks the same as a real zero to callers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CADHealthMonitor.Core.Models;

namespace CADHealthMonitor.Core.Detection;

public partial class EnhancedContextCollector
{
    /// <summary>
    /// All steps share one try block. An exception in a later step leaves the fields set by earlier
    /// steps in place and the rest at their defaults, and the context is still returned. A null
    /// product also ends up in the catch.
    /// </summary>
    public SessionContext CollectContext(InstalledProduct product)
    {
        var context = new SessionContext();
        
        try
        {
            context.MemoryUsagePercent = GetSystemMemoryUsage();
            
            // A null result means no matching process was running or every lookup failed, and
            // session minutes and add-in count then keep their defaults.
            var processInfo = GetAutodeskProcessInfo(product.Product);
            if (processInfo != null)
            {
                context.SessionMinutes = processInfo.SessionMinutes;
                context.AddinsCount = processInfo.LoadedModulesCount;
            }
            
            var fileInfo = GetLastOpenedFileInfo(product);
            if (fileInfo != null)
            {
                context.FileSizeMB = fileInfo.SizeMB;
                context.CurrentFileName = fileInfo.FileName;
            }
            
            context.XRefCount = CountXRefsFromLogs(product);
        }
        catch (Exception ex)
        {
            Logger.Error("Failed to collect enhanced context", ex);
        }
        
        return context;
    }
    
    /// <summary>
    /// As with CollectContext, one failing query stops the remaining ones, and fields not yet set
    /// stay 0, false or null in the returned object.
    /// </summary>
    public SystemEnvironment CollectSystemEnvironment()
    {
        var env = new SystemEnvironment();
        
        try
        {
            env.TotalRAM_GB = GetTotalRAM();
            env.AvailableRAM_GB = GetAvailableRAM();
            env.CPUCores = Environment.ProcessorCount;
            env.Is64Bit = Environment.Is64BitOperatingSystem;
            env.OSVersion = Environment.OSVersion.VersionString;
            
            env.DiskFreeSpace_GB = GetDiskFreeSpace();
            
            env.GPUName = GetGPUName();
            env.GPUDriverVersion = GetGPUDriverVersion();
            
            env.ScreenResolution = GetScreenResolution();
        }
        catch (Exception ex)
        {
            Logger.Error("Failed to collect system environment", ex);
        }
        
        return env;
    }
    
    /// <summary>
    /// Returns the system-wide committed-memory percentage, truncated to an int. If the performance
    /// counter cannot be created or read, it falls back to this process's own working set as a
    /// share of the memory the GC reports as available. It returns 50 when that total is zero or
    /// the fallback also throws.
    /// </summary>
    private int GetSystemMemoryUsage()
    {
        try
        {
            using var counter = new PerformanceCounter("Memory", "% Committed Bytes In Use");
            return (int)counter.NextValue();
        }
        catch
        {
            try
            {
                var gcInfo = GC.GetGCMemoryInfo();
                var total = gcInfo.TotalAvailableMemoryBytes;
                var used = Process.GetCurrentProcess().WorkingSet64;
                // Worked example: a working set of 2 GB against 16 GB available gives 0.125 × 100
                // = 12.5, truncated to 12.
                return total > 0 ? (int)((used / (double)total) * 100) : 50;
            }
            catch
            {
                return 50;
            }
        }
    }
    
    private double GetAvailableRAM()
    {
        try
        {
            using var counter = new PerformanceCounter("Memory", "Available MBytes");
            // The counter reports megabytes, so dividing by 1024 and rounding to one decimal gives
            // GB. For example, 6144 MB becomes 6.0. Any failure returns 0.
            return Math.Round(counter.NextValue() / 1024.0, 1);
        }
        catch
        {
            return 0;
        }
    }
    
    private ProcessInfo? GetAutodeskProcessInfo(AutodeskProduct product)
    {
        // Civil3D maps to the same acad process name as AutoCAD, so either product matches a
        // running acad instance. Unlisted products get an empty list, and the method then returns
        // null.
        string[] processNames = product switch
        {
            AutodeskProduct.AutoCAD => new[] { "acad", "acadlt" },
            AutodeskProduct.Revit => new[] { "Revit" },
            AutodeskProduct.Civil3D => new[] { "acad" },
            AutodeskProduct.Inventor => new[] { "Inventor" },
            _ => Array.Empty<string>()
        };
        
        // Names are tried in order, and the first name with any running process wins. An exception
        // for one name, such as a process exiting while StartTime is read, is swallowed and the
        // next name is tried.
        foreach (var name in processNames)
        {
            try
            {
                var procs = Process.GetProcessesByName(name);
                if (procs.Length > 0)
                {
                    // Only the first matching process is used when several instances are running;
                    // each one's handle is released.
                    foreach (var other in procs.Skip(1)) other.Dispose();
                    using var proc = procs[0];
                    // SessionMinutes truncates, so a process started 95.8 minutes ago gives 95.
                    // MemoryMB divides bytes by 1048576 (2^20) and also truncates.
                    return new ProcessInfo
                    {
                        IsRunning = true,
                        SessionMinutes = (int)(DateTime.Now - proc.StartTime).TotalMinutes,
                        MemoryMB = (int)(proc.WorkingSet64 / 1048576),
                        LoadedModulesCount = CountSafeModules(proc)
                    };
                }
            }
            catch { }
        }
        
        return null;
    }
    
    private int CountSafeModules(Process proc)
    {
        // Reading another process's module list can throw, for example when access is denied or
        // the bitness differs, and 0 is then reported.
        try { return proc.Modules.Count; }
        catch { return 0; }
    }
    
    /// <summary>
    /// Scans the first 500 lines of each of the three most recently written .log files, newest
    /// first. It returns the name and size of the first extracted path that exists on disk. SizeMB
    /// truncates, so a file under 1 MB reports 0. Any I/O error ends the scan with null.
    /// </summary>
    private FileOpenInfo? GetLastOpenedFileInfo(InstalledProduct product)
    {
        try
        {
            if (string.IsNullOrEmpty(product.LogPath) || !Directory.Exists(product.LogPath))
                return null;
            
            var recentLogs = Directory.GetFiles(product.LogPath, "*.log", SearchOption.TopDirectoryOnly)
                .OrderByDescending(f => File.GetLastWriteTime(f))
                .Take(3);
            
            foreach (var log in recentLogs)
            {
                var lines = File.ReadLines(log).Take(500);
                foreach (var line in lines)
                {
                    // This keyword test is only a pre-filter. ExtractFilePath still requires a
                    // known extension and a drive or UNC prefix, so a line matching only Opening
                    // or Loaded: yields nothing without such a path.
                    bool matchesPath = line.Contains("Opening", StringComparison.OrdinalIgnoreCase) ||
                                       line.Contains("Loaded:", StringComparison.OrdinalIgnoreCase) ||
                                       line.Contains(".dwg", StringComparison.OrdinalIgnoreCase) ||
                                       line.Contains(".rvt", StringComparison.OrdinalIgnoreCase) ||
                                       line.Contains(".ipt", StringComparison.OrdinalIgnoreCase);
                    
                    if (matchesPath)
                    {
                        var fullPath = ExtractFilePath(line);
                        if (!string.IsNullOrEmpty(fullPath) && File.Exists(fullPath))
                        {
                            var fi = new FileInfo(fullPath);
                            return new FileOpenInfo
                            {
                                FileName = fi.Name,
                                SizeMB = (int)(fi.Length / 1048576)
                            };
                        }
                    }
                }
            }
        }
        catch { }
        
        return null;
    }
    
    /// <summary>
    /// Extensions are tried in list order, and only the first occurrence of each is examined. The
    /// path starts just after the last quote, space or equals sign before the extension, so a path
    /// containing spaces is cut at its last space. For example, Opening "C:\Work\a.dwg" gives
    /// C:\Work\a.dwg.
    /// </summary>
    private string? ExtractFilePath(string logLine)
    {
        var exts = new[] { ".dwg", ".rvt", ".rfa", ".ipt", ".iam", ".dwf", ".dxf" };
        foreach (var ext in exts)
        {
            var idx = logLine.IndexOf(ext, StringComparison.OrdinalIgnoreCase);
            // Requiring idx > 0 skips an extension at the very start of the line, which could have
            // no path in front of it.
            if (idx > 0)
            {
                var start = logLine.LastIndexOfAny(new[] { '"', ' ', '=' }, idx);
                if (start >= 0)
                {
                    var candidate = logLine.Substring(start + 1, idx + ext.Length - start - 1).Trim('"', ' ');
                    // Only absolute drive paths (containing :\) or paths containing \\ are
                    // accepted. Relative names fall through to the next extension and finally to
                    // null.
                    if (candidate.Contains(":\\") || candidate.Contains("\\\\"))
                        return candidate;
                }
            }
        }
        
        return null;
    }
    
    /// <summary>
    /// Counts case-insensitive mentions of XREF and external reference across the two newest logs,
    /// reading each file whole into memory. A line holding both phrases adds 2. Any error,
    /// including a missing directory, returns 0.
    /// </summary>
    private int CountXRefsFromLogs(InstalledProduct product)
    {
        try
        {
            if (string.IsNullOrEmpty(product.LogPath)) return 0;
            
            var recentLogs = Directory.GetFiles(product.LogPath, "*.log", SearchOption.TopDirectoryOnly)
                .OrderByDescending(f => File.GetLastWriteTime(f))
                .Take(2);
            
            int count = 0;
            foreach (var log in recentLogs)
            {
                var text = File.ReadAllText(log);
                count += CountOccurrences(text, "XREF");
                count += CountOccurrences(text, "external reference");
            }
            
            return count;
        }
        catch { return 0; }
    }
    
    /// <summary>
    /// Matches do not overlap because the search resumes after each hit. For example, xrefXREF
    /// contains XREF twice and counts 2, and XREFXREF also counts 2.
    /// </summary>
    private int CountOccurrences(string text, string pattern)
    {
        int count = 0, index = 0;
        while ((index = text.IndexOf(pattern, index, StringComparison.OrdinalIgnoreCase)) != -1)
        {
            count++;
            index += pattern.Length;
        }
        return count;
    }
    
    private double GetDiskFreeSpace()
    {
        try
        {
            // Uses the drive that holds the system directory, and converts its per-user available
            // bytes to GB with one decimal. Any failure returns 0.
            var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)!);
            return Math.Round(drive.AvailableFreeSpace / (1024.0 * 1024 * 1024), 1);
        }
        catch
        {
            return 0;
        }
    }
}

/// <summary>
/// Filled by GetAutodeskProcessInfo. CollectContext copies only SessionMinutes and
/// LoadedModulesCount from it, while IsRunning and MemoryMB are set but not read there.
/// </summary>
public class ProcessInfo
{
    public bool IsRunning { get; set; }
    public int SessionMinutes { get; set; }
    public int MemoryMB { get; set; }
    public int LoadedModulesCount { get; set; }
}

/// <summary>
/// Name and truncated whole-megabyte size of the first existing file found through the logs.
/// </summary>
public class FileOpenInfo
{
    public string? FileName { get; set; }
    public int SizeMB { get; set; }
}

/// <summary>
/// Fields that a failed step in CollectSystemEnvironment does not reach keep 0, false or null.
/// </summary>
public class SystemEnvironment
{
    public double TotalRAM_GB { get; set; }
    public double AvailableRAM_GB { get; set; }
    public int CPUCores { get; set; }
    public bool Is64Bit { get; set; }
    public string? OSVersion { get; set; }
    public double DiskFreeSpace_GB { get; set; }
    public string? GPUName { get; set; }
    public string? GPUDriverVersion { get; set; }
    public string? ScreenResolution { get; set; }
}
