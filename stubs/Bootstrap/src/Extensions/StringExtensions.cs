// Stand-in for the maker's framework library "Bootstrap", which no package registry serves:
// string helpers, with only the members the project calls.
namespace Bootstrap.Extensions;

public static class StringExtensions
{
    public static bool IsNullOrEmpty(this string? value) => string.IsNullOrEmpty(value);

    public static bool IsNotEmpty(this string? value) => !string.IsNullOrEmpty(value);

    /// <summary>The text without the characters a file name may not hold on this system.</summary>
    public static string RemoveInvalidFileNameChars(this string value) =>
        string.Concat(value.Where(c => !Path.GetInvalidFileNameChars().Contains(c)));
}
