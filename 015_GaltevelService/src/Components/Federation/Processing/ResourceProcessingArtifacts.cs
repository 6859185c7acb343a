/*
 * Stores the files a federated processing job produces: first on the worker side, then rebuilt on
 * the owner side and installed into the owner's file manager. Each job gets one directory per area
 * ("worker", "owner"), named by a key hashed from the job's identity. On the worker, CaptureAsync
 * copies a produced file into the worker area under its SHA-256 name, and OpenWorkerArtifact
 * streams it back out. On the owner, AppendOwnerChunkAsync rebuilds that file from base64 chunks
 * sent in order, and InstallOwnerArtifactAsync copies the verified result into place. Each
 * artifact may be at most 16 MiB, and one worker file manager may save at most 64 MiB in total.
 */
using System.Security.Cryptography;
using Galtevel.Abstractions.Components.FileSystem;
using Galtevel.Modules.Federation.Identity;

namespace Galtevel.Service.Components.Federation.Processing;

public sealed class ResourceProcessingArtifacts(IFederationDataDirectory directory)
{
    /// <summary>
    /// 16 MiB, which is 16,777,216 bytes. The same limit bounds the captured file size, each single
    /// Save, and a manifest's declared Length.
    /// </summary>
    const long MaxArtifactBytes = 16L * 1024 * 1024;
    /// <summary>
    /// Total across all Save calls made through one ProcessingFileManager instance.
    /// </summary>
    const long JobBudgetBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Owner, epoch, job, token and rule hash all feed the key. A change in any of them gives a
    /// different directory, so artifacts from another epoch or token are never picked up.
    /// </summary>
    public static string Key(ResourceProcessingPrepared prepared) => ResourceProcessingWire.Hash(new
    {
        prepared.Input.OwnerId, prepared.Input.OwnerEpoch, prepared.Input.JobId, prepared.Token,
        prepared.Input.RuleHash
    });
    /// <summary>
    /// Resolves to &lt;data dir&gt;/processing/&lt;area&gt;/&lt;key&gt;. Ensure() is called on
    /// every use.
    /// </summary>
    public string GetDirectory(ResourceProcessingPrepared prepared, string area) => Path.Combine(directory.Ensure(), "processing", area, Key(prepared));
    public void CleanupOwnerKey(string key)
    {
        // A null key is silently ignored. Any other key must be exactly 64 hex characters, so it
        // can hold no separator or "..", and the delete stays inside processing/owner.
        if (key == null) return;
        if (key.Length != 64 || !ResourceProcessingWire.IsHex(key))
            throw new ResourceProcessingException("InvalidArtifact", "The artifact directory key is invalid.");
        var path = Path.Combine(directory.Ensure(), "processing", "owner", key);
        if (Directory.Exists(path)) Directory.Delete(path, true);
    }
    public IFileManager CreateWorkerFileManager(ResourceProcessingPrepared prepared, CancellationToken ct)
    {
        // The job's scratch files go under the "work" subfolder, next to the hash-named artifacts
        // in the same worker directory. Cleanup(prepared, "worker") removes both.
        return new ProcessingFileManager(Path.Combine(GetDirectory(prepared, "worker"), "work"), ct);
    }

    private sealed class ProcessingFileManager(string root, CancellationToken cancellationToken) : IFileManager
    {
        /// <summary>
        /// Updated with Interlocked because saves may run concurrently. Bytes are counted before
        /// the write, so a failed write still uses up budget.
        /// </summary>
        private long _savedBytes;
        public string BaseDir { get; } = Path.GetFullPath(root);
        public string BuildAbsolutePath(params object[] segmentsAfterBaseDir)
        {
            // GetFullPath collapses ".." segments, so a segment that climbs out of BaseDir shows
            // up as a relative path starting with "..".
            var full = Path.GetFullPath(Path.Combine(new[] { BaseDir }.Concat(segmentsAfterBaseDir.Select(s => s.ToString()!)).ToArray()));
            var rel = Path.GetRelativePath(BaseDir, full).Replace('\\', '/');
            ResourceProcessingPaths.ValidateRelative(rel);
            // Every path getter below creates the parent directory as a side effect.
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            return full;
        }
        public async Task<string> Save(string path, byte[] data, CancellationToken ct)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ct.ThrowIfCancellationRequested();
            // A single payload over 16 MiB is rejected before it is counted. Otherwise the bytes
            // are added even when the total then exceeds the budget. Example: four 16 MiB saves
            // total exactly 64 MiB and pass, and a fifth save of 1 byte throws; every later save
            // throws too.
            if (data.Length > MaxArtifactBytes || Interlocked.Add(ref _savedBytes, data.Length) > JobBudgetBytes)
                throw new ResourceProcessingException("BudgetExceeded", "Enhancement attachments exceed the job budget.");
            // A rooted path is turned back into a path relative to BaseDir, so it goes through the
            // same validation as a relative one.
            var full = Path.IsPathRooted(path)
                ? BuildAbsolutePath(Path.GetRelativePath(BaseDir, path))
                : BuildAbsolutePath(path);
            // The write uses the construction-time token, not the per-call ct.
            await File.WriteAllBytesAsync(full, data, cancellationToken);
            return full;
        }
        public string GetLocalCoverPathWithoutExtension(int resourceId) => BuildAbsolutePath("covers", "local", resourceId);
        public string GetSourceCoverDir(string source, int resourceId) => BuildAbsolutePath("covers", source, resourceId);
        public string GetManualCoverPath(int resourceId, int index) => BuildAbsolutePath("covers", $"{resourceId}-{index}.jpg");
        public string GetEnhancerFilePath(string enhancerId, string fileName) => BuildAbsolutePath("enhancers", enhancerId, fileName);
        public string GetEnhancerResourceFilePath(string enhancerId, string resourceIdPart, string fileName) => BuildAbsolutePath("enhancers", enhancerId, resourceIdPart, fileName);
        public string GetAttachmentPath(string fileName) => BuildAbsolutePath("attachments", fileName);
        public string GetAigcGeneratorDir(int generatorId) => BuildAbsolutePath("aigc", generatorId);
        public string GetAigcRunDir(int generatorId, int runId) => BuildAbsolutePath("aigc", generatorId, runId);
        /// <summary>
        /// Returns a path in the platform's separator form, not the forward-slash form that is
        /// validated.
        /// </summary>
        public string GetAigcArtifactRelativePath(int generatorId, int runId, string fileName) =>
            Path.GetRelativePath(BaseDir, BuildAbsolutePath("aigc", generatorId, runId, fileName));
    }

    public async Task<ResourceProcessingArtifact> CaptureAsync(ResourceProcessingPrepared prepared, string path, string allowedRoot, bool isResourceFile, CancellationToken ct)
    {
        // The return value is not used here.
        ResourceProcessingPaths.Relative(allowedRoot, isResourceFile, path);
        var info = new FileInfo(path);
        // The size is read before the file is opened. CopyBounded later insists that exactly this
        // many bytes are copied.
        if (info.Length > MaxArtifactBytes) throw new ResourceProcessingException("BudgetExceeded", "An enhancement attachment exceeds 16 MiB.");
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var hashBytes = await SHA256.HashDataAsync(input, ct);
        var hash = Convert.ToHexString(hashBytes).ToLowerInvariant();
        var artifact = new ResourceProcessingArtifact(hash, Path.GetFileName(path), info.Length);
        var destination = ArtifactPath(prepared, "worker", hash);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // Storage is content-addressed: if a file with this hash already exists, the copy is
        // skipped.
        if (!File.Exists(destination))
        {
            // Rewinds the stream, because hashing read it to the end.
            input.Position = 0;
            // Writes to a .tmp file, then moves it, so the hash-named file only appears with its
            // full content. The finally block removes a leftover temp file if the copy fails.
            var temp = destination + ".tmp";
            try
            {
                await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous))
                    await CopyBounded(input, output, artifact.Length, ct);
                File.Move(temp, destination, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        return artifact;
    }
    public FileStream OpenWorkerArtifact(ResourceProcessingPrepared prepared, string hash) => new(ArtifactPath(prepared, "worker", hash), FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
    /// <summary>
    /// Returns the stored length after the call, which the sender uses as the next offset. Chunks
    /// must arrive strictly in order.
    /// </summary>
    public async Task<long> AppendOwnerChunkAsync(ResourceProcessingPrepared prepared, ResourceProcessingArtifact artifact, long offset, string base64, CancellationToken ct)
    {
        Validate(artifact);
        // 174764 is the base64 length of a full 128 KiB chunk: ceil(131072 / 3) = 43691 groups,
        // times 4 characters.
        if (base64 == null || base64.Length > 174764) throw new ResourceProcessingException("BudgetExceeded", "The artifact chunk is too large.");
        var bytes = Convert.FromBase64String(base64);
        if (offset < 0 || bytes.Length > 128 * 1024 || offset + bytes.Length > artifact.Length)
            throw new ResourceProcessingException("InvalidArtifact", "The artifact chunk is out of bounds.");
        var path = ArtifactPath(prepared, "owner", artifact.Hash);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await using var output = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 64 * 1024, FileOptions.Asynchronous);
        // A resent chunk that lies fully inside the existing data is compared byte for byte and
        // not rewritten. A chunk that only partly overlaps the end falls through to the offset
        // check and is rejected.
        if (offset < output.Length && offset + bytes.Length <= output.Length)
        {
            output.Position = offset;
            var old = new byte[bytes.Length];
            await output.ReadExactlyAsync(old, ct);
            if (!old.AsSpan().SequenceEqual(bytes)) throw new ResourceProcessingException("ArtifactConflict", "An artifact retry contained different bytes.");
            return output.Length;
        }
        // The caller must resume exactly at the stored length.
        if (output.Length != offset) throw new ResourceProcessingException("ArtifactOffset", "Resume from the stored artifact offset.");
        output.Position = offset;
        await output.WriteAsync(bytes, ct);
        await output.FlushAsync(ct);
        output.Flush(true);
        // Once every byte is present, the whole file is hashed. On a mismatch it is truncated to
        // zero, so the transfer restarts from offset 0.
        if (output.Length == artifact.Length)
        {
            output.Position = 0;
            var hashBytes = await SHA256.HashDataAsync(output, ct);
            var actual = Convert.ToHexString(hashBytes).ToLowerInvariant();
            if (!string.Equals(actual, artifact.Hash, StringComparison.OrdinalIgnoreCase))
            {
                output.SetLength(0);
                throw new ResourceProcessingException("ArtifactHash", "The artifact content did not match its manifest.");
            }
        }
        return output.Length;
    }
    public async Task<string> InstallOwnerArtifactAsync(ResourceProcessingPrepared prepared, ResourceProcessingArtifact artifact, IFileManager ownerFiles, CancellationToken ct)
    {
        Validate(artifact);
        var path = ArtifactPath(prepared, "owner", artifact.Hash);
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        // Convert.ToHexString yields uppercase, hence the case-insensitive comparison. A partial
        // file fails the length check here.
        if (input.Length != artifact.Length || !string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(input, ct)), artifact.Hash, StringComparison.OrdinalIgnoreCase))
            throw new ResourceProcessingException("ArtifactHash", "The complete verified artifact has not arrived yet.");
        var extension = Path.GetExtension(artifact.FileName);
        // Keeps an extension such as ".jpg". An extension longer than 16 characters, or with any
        // character other than '.' and ASCII letters and digits (for example ".b c"), is dropped.
        if (extension.Length > 16 || extension.Any(c => c != '.' && !char.IsAsciiLetterOrDigit(c))) extension = "";
        // The target is enhancers/distributed/<resourceId>/<hash><ext> in the owner's file
        // manager.
        var target = ownerFiles.GetEnhancerResourceFilePath("distributed", prepared.Input.ResourceId.ToString(), artifact.Hash + extension);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // An existing target with the right length and hash is reused, so installing twice makes
        // no second copy.
        if (File.Exists(target))
        {
            await using var existing = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
            if (existing.Length == artifact.Length && string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(existing, ct)), artifact.Hash, StringComparison.OrdinalIgnoreCase))
                return target;
        }
        input.Position = 0;
        // The temp name includes the job id, so two jobs installing the same target never write
        // the same temp file.
        var temp = target + "." + prepared.Input.JobId + ".tmp";
        try
        {
            await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous))
                await CopyBounded(input, output, artifact.Length, ct);
            File.Move(temp, target, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        return target;
    }
    public void Cleanup(ResourceProcessingPrepared prepared, string area)
    {
        // Deletes the whole area directory for this job, including the worker's "work" folder.
        var path = GetDirectory(prepared, area);
        if (Directory.Exists(path)) Directory.Delete(path, true);
    }
    public static void Validate(ResourceProcessingArtifact artifact)
    {
        // Requires a 64-character hex hash, a Length from 0 to 16 MiB, and a file name of 1 to 255
        // characters with no slash, backslash or NUL.
        if (artifact == null || artifact.Hash?.Length != 64 || !ResourceProcessingWire.IsHex(artifact.Hash) || artifact.Length is < 0 or > MaxArtifactBytes ||
            string.IsNullOrEmpty(artifact.FileName) || artifact.FileName.Length > 255 || artifact.FileName.IndexOfAny(['/', '\\', '\0']) >= 0)
            throw new ResourceProcessingException("InvalidArtifact", "The artifact manifest is invalid.");
    }
    private string ArtifactPath(ResourceProcessingPrepared prepared, string area, string hash)
    {
        if (hash == null || hash.Length != 64 || !ResourceProcessingWire.IsHex(hash))
            throw new ResourceProcessingException("InvalidArtifact", "The artifact hash is invalid.");
        // The hash is lowercased, so both hex cases map to one file.
        return Path.Combine(GetDirectory(prepared, area), hash.ToLowerInvariant());
    }
    /// <summary>
    /// Fails if the source yields more bytes than expected, or ends short. Either case means the
    /// file changed after its length was taken.
    /// </summary>
    private static async Task CopyBounded(Stream source, Stream target, long expected, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        long total = 0;
        int count;
        while ((count = await source.ReadAsync(buffer, ct)) != 0)
        {
            total += count;
            if (total > expected) throw new ResourceProcessingException("ArtifactChanged", "The artifact changed while being transferred.");
            await target.WriteAsync(buffer.AsMemory(0, count), ct);
        }
        if (total != expected) throw new ResourceProcessingException("ArtifactChanged", "The artifact changed while being transferred.");
    }
}
