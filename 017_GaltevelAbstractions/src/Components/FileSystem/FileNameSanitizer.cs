namespace Galtevel.Abstractions.Components.FileSystem;

public static class FileNameSanitizer
{
    private static readonly char[] Invalid = [.. Path.GetInvalidFileNameChars().Concat("/\\:*?\"<>|").Distinct()];

    /// <summary>
    /// A name every file system here accepts: characters invalid in a file name become '_', and
    /// trailing dots and spaces (which Windows drops) are removed.
    /// </summary>
    public static string Sanitize(string name)
    {
        var chars = name.Select(c => Invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray();
        return new string(chars).TrimEnd('.', ' ');
    }
}
