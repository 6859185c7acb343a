/*
 * Serializes artifact mutations, workspace maintenance and published-file removal with one async
 * lock per absolute AppData path. All three entry methods take the same lock, so any one of them
 * excludes the others, and the returned handle releases the lock when disposed. The scope record
 * checks that the requested files are listed in the manifest before it asks for a verified mount.
 */
using System.Collections.Concurrent;
using Galtevel.Abstractions.Components.FileSystem;
using Galtevel.Modules.Workflow.Artifacts;

namespace Galtevel.RenviRix.Business.Components.Artifacts;

/// <summary>
/// One gate per AppData directory that serializes artifact mutations, workspace maintenance and
/// removal of published files.
/// </summary>
internal sealed class ArtifactMaintenanceGate
{
    /// <summary>
    /// Keyed by the absolute path under the manifest path comparer, so different spellings of one
    /// directory share a gate. Entries are only ever added.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ArtifactMaintenanceGate> Gates = new(ArtifactManifestFiles.PathComparer);
    private readonly SemaphoreSlim _lock = new(1, 1);

    public static ArtifactMaintenanceGate For(string appData) =>
        Gates.GetOrAdd(ArtifactManifestFiles.Absolute(appData), _ => new ArtifactMaintenanceGate());

    public Task<IAsyncDisposable> EnterMaintenanceAsync(CancellationToken ct) => EnterAsync(ct);

    public Task<IAsyncDisposable> EnterMutationAsync(CancellationToken ct) => EnterAsync(ct);

    public Task<IAsyncDisposable> EnterPublishedFileRemovalAsync(ArtifactVerifiedFileScope scope, CancellationToken ct) => EnterAsync(ct);

    private async Task<IAsyncDisposable> EnterAsync(CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        return new Releaser(_lock);
    }

    private sealed class Releaser(SemaphoreSlim held) : IAsyncDisposable
    {
        private int _released;

        public ValueTask DisposeAsync()
        {
            // The exchange makes disposal idempotent. Only the first DisposeAsync releases, so
            // disposing twice cannot free a slot that a later holder took.
            if (Interlocked.Exchange(ref _released, 1) == 0) held.Release();
            return ValueTask.CompletedTask;
        }
    }
}

/// <summary>Published files of one artifact, all listed in its manifest and on one verified mount.</summary>
internal sealed record ArtifactVerifiedFileScope(string Root, IReadOnlyList<string> Files, VerifiedStorageMount Mount)
{
    public static ArtifactVerifiedFileScope? TryCapture(string root, ArtifactManifest manifest, IReadOnlyList<string> files,
        CancellationToken ct, Func<string, IReadOnlyList<string>, VerifiedStorageMount> verifiedMount)
    {
        ct.ThrowIfCancellationRequested();
        var listed = ArtifactManifestFiles.ResolveFiles(root, manifest).ToHashSet(ArtifactManifestFiles.PathComparer);
        // Returns null as soon as any requested file, compared in absolute form, is not listed in
        // the manifest.
        if (!files.All(f => listed.Contains(ArtifactManifestFiles.Absolute(f)))) return null;
        // An IOException from the mount check also yields null instead of propagating.
        try { return new ArtifactVerifiedFileScope(root, files, verifiedMount(root, files)); }
        catch (IOException) { return null; }
    }
}
