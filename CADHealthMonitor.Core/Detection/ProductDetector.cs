using System.Text.RegularExpressions;
using CADHealthMonitor.Core.Adapters;
using CADHealthMonitor.Core.Models;
using Microsoft.Win32;

namespace CADHealthMonitor.Core.Detection;

/// <summary>
/// Finds the installed products through the product adapters, completes them from the registry's
/// uninstall entries on Windows, and hands out their log files and session context.
/// </summary>
public class ProductDetector
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private static readonly string[] LogExtensions = { "*.log", "*.txt", "*.err" };

    private readonly List<ProductAdapterBase> _adapters = new()
    {
        new AutoCADAdapter(),
        new RevitAdapter(),
        new Civil3DAdapter(),
        new InventorAdapter()
    };

    /// <summary>
    /// Display names of the uninstall entries, e.g. "AutoCAD 2024 - English", "Autodesk Revit 2024",
    /// "Autodesk Civil 3D 2024", "Autodesk Inventor Professional 2024".
    /// </summary>
    private static readonly Dictionary<AutodeskProduct, Regex> RegistryNames = new()
    {
        { AutodeskProduct.AutoCAD, new Regex(@"^(Autodesk )?AutoCAD 20\d\d( - \w+)?$") },
        { AutodeskProduct.Revit, new Regex(@"^(Autodesk )?Revit 20\d\d$") },
        { AutodeskProduct.Civil3D, new Regex(@"^(Autodesk |AutoCAD )*Civil 3D 20\d\d( - \w+)?$") },
        { AutodeskProduct.Inventor, new Regex(@"^(Autodesk )?Inventor( Professional)? 20\d\d$") }
    };

    public List<InstalledProduct> DetectInstalledProducts()
    {
        var products = new List<InstalledProduct>();

        foreach (var adapter in _adapters)
        {
            if (!adapter.IsInstalled())
                continue;

            var logFolder = adapter.GetExistingLogFolder();
            var product = new InstalledProduct
            {
                Product = adapter.Product,
                ProductName = adapter.Product == AutodeskProduct.Civil3D ? "Civil 3D" : adapter.Product.ToString(),
                Version = logFolder == null ? "" : Regex.Match(Path.GetFileName(logFolder), @"20\d\d").Value,
                LogPath = logFolder
            };

            ReadUninstallEntry(product);
            products.Add(product);
        }

        return products;
    }

    /// <summary>
    /// Fills name, version and install folder from the newest matching uninstall entry. Outside
    /// Windows the registry throws, and the adapters' findings stand.
    /// </summary>
    private static void ReadUninstallEntry(InstalledProduct product)
    {
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(UninstallKey);
            if (root == null) return;

            var entries = new List<(string Name, string Version, string? Location)>();
            foreach (var subKeyName in root.GetSubKeyNames())
            {
                using var entry = root.OpenSubKey(subKeyName);
                var name = entry?.GetValue("DisplayName") as string;
                if (name == null || !RegistryNames[product.Product].IsMatch(name.Trim()))
                    continue;
                entries.Add((name.Trim(), entry!.GetValue("DisplayVersion") as string ?? "", entry.GetValue("InstallLocation") as string));
            }

            var newest = entries.OrderByDescending(e => e.Name).FirstOrDefault();
            if (newest.Name == null) return;

            product.ProductName = Regex.Replace(newest.Name, @" 20\d\d.*$", "").Replace("Autodesk ", "");
            product.Version = Regex.Match(newest.Name, @"20\d\d").Value;
            product.InstallPath = string.IsNullOrWhiteSpace(newest.Location) ? product.InstallPath : newest.Location.TrimEnd('\\');
        }
        catch (Exception ex)
        {
            Logger.Info($"Registry not readable for {product.Product}: {ex.Message}");
        }
    }

    /// <summary>
    /// A detected product (its LogPath is the folder found here, or none) gets the adapter's own
    /// search of all its folders; with a LogPath set elsewhere (demo mode or dropped files) the
    /// logs in that folder and below are taken.
    /// </summary>
    public List<LogFile> GetLogFiles(InstalledProduct product, int daysBack)
    {
        var adapter = _adapters.First(a => a.Product == product.Product);
        if (string.IsNullOrEmpty(product.LogPath) || product.LogPath == adapter.GetExistingLogFolder())
            return adapter.GetLogFiles(daysBack);

        if (!Directory.Exists(product.LogPath))
            return new List<LogFile>();

        var cutoffDate = DateTime.Now.AddDays(-daysBack);
        return LogExtensions
            .SelectMany(pattern => Directory.GetFiles(product.LogPath, pattern, SearchOption.AllDirectories))
            .Select(file => new FileInfo(file))
            .Where(info => info.LastWriteTime >= cutoffDate)
            .OrderByDescending(info => info.LastWriteTime)
            .Select(info => new LogFile
            {
                FilePath = info.FullName,
                FileName = info.Name,
                ModifiedDate = info.LastWriteTime,
                SizeBytes = info.Length,
                Product = product.Product
            })
            .ToList();
    }

    public SessionContext GetSessionContext(InstalledProduct product)
    {
        return new EnhancedContextCollector().CollectContext(product);
    }
}
