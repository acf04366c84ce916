using CADHealthMonitor.Core.Models;

namespace CADHealthMonitor.Core.Adapters;

/// <summary>
/// Civil 3D product adapter for parsing Civil 3D logs
/// Civil 3D extends AutoCAD, so we inherit and add specific patterns
/// </summary>
public class Civil3DAdapter : AutoCADAdapter
{
    public override AutodeskProduct Product => AutodeskProduct.Civil3D;

    protected override string[] LogFolderPaths => new[]
    {
        @"Autodesk\C3D",
        @"Autodesk\Civil 3D",
        @"Autodesk\AutoCAD Civil 3D 2024",
        @"Autodesk\AutoCAD Civil 3D 2023",
        @"Autodesk\CER"
    };

    protected override string[] LogFilePatterns => new[]
    {
        "*.log",
        "c3d*.log",
        "Civil*.log",
        "CERLog*.txt"
    };

    protected override Dictionary<string, string> ErrorPatterns
    {
        get
        {
            // Copies the base table so the added keys don't change it. Add throws if a key already
            // exists there, and the comparison is case-sensitive.
            var patterns = new Dictionary<string, string>(base.ErrorPatterns);
            
            // Add Civil 3D specific error patterns
            patterns.Add("Surface", "High");
            patterns.Add("TIN", "High");
            patterns.Add("triangulation", "High");
            patterns.Add("Alignment", "High");
            patterns.Add("Corridor", "High");
            patterns.Add("Profile", "High");
            patterns.Add("assembly", "Medium");
            patterns.Add("pipe network", "High");

            return patterns;
        }
    }
}
