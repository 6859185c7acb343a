namespace Galtevel.RenviRix.Business.Components.Compression;

/// <summary>What a password probe found: whether the archive is encrypted and which candidate opens it.</summary>
public sealed record ArchivePasswordProbe(bool Encrypted, string? Password);

/// <summary>One archive (its first volume) to extract into a directory.</summary>
public sealed record ArchiveExtractionRequest(string EntryFile, string DestinationDirectory, string? Password = null,
    ArchiveOpenOptions? OpenOptions = null);

/// <summary>The files an extraction wrote.</summary>
public sealed record ArchiveExtractionResult(IReadOnlyList<string> Files);
