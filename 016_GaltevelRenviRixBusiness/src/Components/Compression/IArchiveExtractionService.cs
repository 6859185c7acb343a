using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Galtevel.RenviRix.Business.Components.Compression;

public interface IArchiveExtractionService
{
    Task<ArchivePasswordProbe> ProbePasswordAsync(string entryFile, IReadOnlyList<string> candidates,
        Action<string> onOutput, CancellationToken ct);

    Task<ArchiveExtractionResult> ExtractAsync(ArchiveExtractionRequest request, Action<int> onProgress,
        CancellationToken ct);

    /// <summary>
    /// Detects the archive format. Returns null when undetermined.
    /// </summary>
    Task<string?> ProbeFormatAsync(string entryFile, CancellationToken ct) => Task.FromResult<string?>(null);

    /// <summary>
    /// Detects the archive format and returns it together with the options needed to open it.
    /// Null when the format is undetermined.
    /// </summary>
    public async Task<ArchiveFormatProbeResult?> ProbeAuthorizedFormatAsync(
        string entryFile, CancellationToken ct)
    {
        var format = await ProbeFormatAsync(entryFile, ct);
        // The default result carries no open options. An undetermined format yields null, not an
        // empty result.
        return format == null ? null : new ArchiveFormatProbeResult(format, null);
    }

    /// <summary>
    /// By default the passwords are ignored and detection falls back to the probe that takes no
    /// passwords.
    /// </summary>
    public Task<ArchiveFormatProbeResult?> ProbeAuthorizedFormatAsync(string entryFile,
        IReadOnlyList<string> authorizedPasswords, CancellationToken ct) =>
        ProbeAuthorizedFormatAsync(entryFile, ct);

    /// <summary>
    /// The default accepts only null openOptions and delegates to the four-argument probe. Any
    /// supplied options throw NotSupportedException, so a service that honours opening modes must
    /// implement this overload itself.
    /// </summary>
    public Task<ArchivePasswordProbe> ProbePasswordAsync(string entryFile, IReadOnlyList<string> candidates,
        Action<string> onOutput, CancellationToken ct, ArchiveOpenOptions openOptions) =>
        openOptions == null ? ProbePasswordAsync(entryFile, candidates, onOutput, ct) :
            throw new NotSupportedException("This archive service does not support the selected opening mode.");

    /// <summary>
    /// Returns the total uncompressed size for the request. Null means the size couldn't be determined.
    /// </summary>
    Task<long?> TryGetExpandedBytesAsync(ArchiveExtractionRequest request, CancellationToken ct) =>
        Task.FromResult<long?>(null);
}
