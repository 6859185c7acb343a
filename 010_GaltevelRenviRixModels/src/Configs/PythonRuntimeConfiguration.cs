namespace Galtevel.RenviRix.Models.Configs;

/// <summary>Where the Python that cloud tools use comes from.</summary>
public enum PythonRuntimeMode
{
    Managed,
    External,
    Conda
}

/// <summary>The chosen Python source; only the fields its mode uses are set.</summary>
public record PythonRuntimeConfiguration
{
    public PythonRuntimeMode Mode { get; init; }
    public string? PythonExecutable { get; init; }
    public string? CondaExecutable { get; init; }
    public string? CondaPrefix { get; init; }
}

/// <summary>What a probe of a Python source found; the fingerprint tells sources apart.</summary>
public record PythonRuntimeInfo(string PythonVersion, string Architecture, string Executable, string SourceFingerprint);

/// <summary>The saved Python source for cloud tools and what its last probe found.</summary>
public record PythonRuntimeOptions
{
    public PythonRuntimeConfiguration Configuration { get; set; } = new();
    public PythonRuntimeInfo? Runtime { get; set; }
}
