namespace CADHealthMonitor.Tests;

/// <summary>A fresh folder under the system temp path, deleted on dispose.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("chm-test-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch { }
    }
}
