namespace CADHealthMonitor.Core.Models;

/// <summary>
/// Supported Autodesk products
/// </summary>
public enum AutodeskProduct
{
    AutoCAD = 0,
    Revit = 1,
    Civil3D = 2,
    Inventor = 3
}
