namespace CADHealthMonitor.Tests;

/// <summary>A fresh folder under the system temp path, deleted on dispose.</summary>
public class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("chm-test-").FullName;

    public virtual void Dispose()
    {
        try { Directory.Delete(Path, true); } catch { }
    }
}

/// <summary>A temp folder that stands for the local application data folder (XDG_DATA_HOME) while it lives.</summary>
public sealed class AppDataScope : TempDir
{
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public AppDataScope() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path);

    public override void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        base.Dispose();
    }
}
