using System.Security.Cryptography;

namespace Galtevel.RenviRix.Business.Components.Artifacts;

/// <summary>
/// What the manifest capture can tell about an opened file: its length and write time, read from
/// the handle and from the path.
/// </summary>
internal static class ArtifactFileIdentity
{
    /// <summary>The handle's length and write time, as text; changes when the content is rewritten.</summary>
    public static string? ReadContentGeneration(FileStream stream, string path) =>
        $"{RandomAccess.GetLength(stream.SafeFileHandle)}:{File.GetLastWriteTimeUtc(stream.SafeFileHandle).Ticks}";

    /// <summary>Whether the path still names a regular file that looks like the opened one; null when the path is gone.</summary>
    public static bool? MatchesPath(FileStream stream, string path)
    {
        var information = new FileInfo(path);
        if (!information.Exists) return null;
        return information.LinkTarget is null && information.Length == RandomAccess.GetLength(stream.SafeFileHandle) &&
               information.LastWriteTimeUtc == File.GetLastWriteTimeUtc(stream.SafeFileHandle);
    }

    public static bool SameRegularFile(FileStream first, FileStream second, string path) =>
        MatchesPath(first, path) is true && MatchesPath(second, path) is true;
}

internal static class ArtifactContentHash
{
    /// <summary>SHA-256 of the stream from its start.</summary>
    public static async ValueTask<byte[]> ComputeAsync(Stream stream, CancellationToken ct)
    {
        stream.Position = 0;
        return await SHA256.HashDataAsync(stream, ct);
    }
}
