/*
 * Holds a window's size, position and maximized state, with defaults used until values are set.
 */
using System.Text.Json;

namespace CADHealthMonitor.Core;

public class WindowSize
{
    public double Width { get; set; } = 1100;
    public double Height { get; set; } = 750;
    public double Left { get; set; } = -1;
    public double Top { get; set; } = -1;
    public bool IsMaximized { get; set; }
}
