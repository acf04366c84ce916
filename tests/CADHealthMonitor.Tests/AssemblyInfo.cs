using System.Runtime.CompilerServices;

// Several tests point process-wide folders (XDG_DATA_HOME) at temp folders, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CADHealthMonitor.Tests;

internal static class TestRun
{
    /// <summary>What the classes write under the local application data folder goes to a temp folder for the whole run.</summary>
    [ModuleInitializer]
    internal static void UseTempAppData() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("chm-appdata-").FullName);
}
