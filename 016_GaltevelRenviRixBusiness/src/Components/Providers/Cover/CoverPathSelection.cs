namespace Galtevel.RenviRix.Business.Components.Providers.Cover;

public static class CoverPathSelection
{
    /// <summary>
    /// The existing files of the first candidate list that has any; null when no list points at an
    /// existing file.
    /// </summary>
    public static List<string>? FirstAvailable(IEnumerable<List<string>> candidates) =>
        candidates.Select(paths => paths.Where(File.Exists).ToList()).FirstOrDefault(paths => paths.Count > 0);
}
