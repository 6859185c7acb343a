namespace Galtevel.Abstractions.Extensions;

public static class PathExtensions
{
    /// <summary>One form for a path: forward slashes, no trailing separator (a root keeps its own).</summary>
    public static string? StandardizePath(this string? path)
    {
        if (string.IsNullOrEmpty(path)) return path;
        var standard = path.Replace('\\', '/');
        return standard.Length > 1 && standard.EndsWith('/') && !standard.EndsWith(":/") ? standard.TrimEnd('/') : standard;
    }
}
