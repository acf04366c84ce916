using System;
using System.Management;

namespace CADHealthMonitor.Core.Detection;

/// <summary>
/// Hardware half of the collector: RAM from the GC's view of the machine, GPU and screen from
/// WMI (Windows only; elsewhere every WMI value is null).
/// </summary>
public partial class EnhancedContextCollector
{
    private double GetTotalRAM()
    {
        try
        {
            var total = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            return Math.Round(total / (1024.0 * 1024 * 1024), 1);
        }
        catch
        {
            return 0;
        }
    }

    private string? GetGPUName() => ReadVideoController(o => o["Name"]?.ToString());

    private string? GetGPUDriverVersion() => ReadVideoController(o => o["DriverVersion"]?.ToString());

    private string? GetScreenResolution() => ReadVideoController(o =>
        o["CurrentHorizontalResolution"] != null && o["CurrentVerticalResolution"] != null
            ? $"{o["CurrentHorizontalResolution"]}x{o["CurrentVerticalResolution"]}"
            : null);

    /// <summary>
    /// First non-null value of the given reader over the video controllers, or null when WMI
    /// cannot be read.
    /// </summary>
    private static string? ReadVideoController(Func<ManagementBaseObject, string?> read)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController");
            foreach (ManagementBaseObject obj in searcher.Get())
            {
                var value = read(obj);
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }
        }
        catch { }

        return null;
    }
}
