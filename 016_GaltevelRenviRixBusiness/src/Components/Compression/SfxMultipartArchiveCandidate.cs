/*
 * Immutable record grouping an entry file, key name, file list, expected format and two status
 * flags.
 */
namespace Galtevel.RenviRix.Business.Components.Compression;

public sealed record SfxMultipartArchiveCandidate(
    string EntryFile,
    string KeyName,
    IReadOnlyList<string> Files,
    string ExpectedFormat,
    bool IsComplete,
    bool IsAmbiguous);
