namespace Galtevel.Infrastructures.Components.App;

/// <summary>
/// Finds the data directory: the environment variable GALTEVEL_DATA_DIR overrides everything;
/// otherwise the selected workspace's directory, else the default one under the user's local
/// application data.
/// </summary>
public static class AppDataLocator
{
    public const string EnvironmentVariable = "GALTEVEL_DATA_DIR";

    public static string? EnvironmentDirectory =>
        Environment.GetEnvironmentVariable(EnvironmentVariable) is { } value && !string.IsNullOrWhiteSpace(value)
            ? value
            : null;

    public static bool IsEnvironmentOverride => EnvironmentDirectory is not null;

    public static string DefaultAnchorDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create), "Galtevel", "data");

    /// <summary>The anchor of the workspace this process was started for, set once at start.</summary>
    public static string? ProfileAnchorDirectory { get; set; }

    public static string ResolveEffectiveDataDirectory() =>
        EnvironmentDirectory is { } overridden
            ? Path.GetFullPath(overridden)
            : ResolveEffectiveDataDirectory(ProfileAnchorDirectory ?? DefaultAnchorDirectory);

    public static string ResolveEffectiveDataDirectory(string anchor) => Path.GetFullPath(anchor);
}

public static class DataDirectoryIdentity
{
    /// <summary>A comparable form of a directory path: full, without trailing separators.</summary>
    public static string Normalize(string path)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        return OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? full.ToUpperInvariant() : full;
    }
}
