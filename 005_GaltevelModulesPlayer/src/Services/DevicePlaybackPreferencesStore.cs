/*
 * Persists device playback preferences as one JSON file, whose path comes from a configured
 * callback. Reads and updates wait on the same per-path semaphore, so within one process a read
 * never overlaps an update of that file. An update runs a caller-supplied function that builds the
 * new value from the current file. It then writes the result to a temp file, which replaces the
 * target.
 */
using System.Text.Json;
using Galtevel.Modules.Player.Abstractions.Models.Domain;
using Galtevel.Modules.Player.Abstractions.Services;
using Microsoft.Extensions.Options;

namespace Galtevel.Modules.Player.Services;

/// <summary>
/// Device-scoped playback preferences under the effective AppData flow. Reads are non-saving: a
/// missing, corrupt, unreadable or unsupported file yields defaults; preference-change operations
/// persist after validation and use a unique temp file, flush, atomic replacement and per-file
/// serialization.
/// </summary>
public sealed class DevicePlaybackPreferencesStore(IOptions<PlayerModuleOptions> options)
    : IDevicePlaybackPreferencesStore
{
    public const string FileName = "device-playback.json";
    /// <summary>
    /// Files longer than 16 KiB (16384 bytes) are rejected by ReadFileAsync, so ReadAsync falls
    /// back to defaults for them.
    /// </summary>
    private const int MaximumFileSize = 16 * 1024;

    /// <summary>
    /// Web defaults use camelCase names, and case-sensitive matching means a property spelled with
    /// other casing is not bound.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = false
    };

    /// <summary>
    /// The dictionary is static, so every store instance in the process shares one gate per path.
    /// Keys compare case-insensitively on Windows and macOS, so differently cased spellings of one
    /// file share a gate.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> FileGates =
        new(OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal);

    public async Task<DevicePlaybackPreferences> ReadAsync(CancellationToken ct = default)
    {
        // Only the listed exception types turn into defaults. InvalidOperationException from
        // ResolvePath for a relative path, and OperationCanceledException, still propagate.
        try
        {
            var path = ResolvePath();
            // For reads, a missing location is not an error: defaults are returned without
            // touching the disk.
            if (path is null) return DevicePlaybackPreferences.CreateDefault();

            var gate = FileGates.GetOrAdd(path, static _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync(ct);
            try
            {
                return await ReadFileAsync(path, ct);
            }
            finally
            {
                gate.Release();
            }
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException
                                              or ArgumentException)
        {
            return DevicePlaybackPreferences.CreateDefault();
        }
    }

    private static async Task<DevicePlaybackPreferences> ReadFileAsync(string path, CancellationToken ct)
    {
        if (!File.Exists(path)) return DevicePlaybackPreferences.CreateDefault();

        // Sharing read, write and delete lets another process replace the file while this read has
        // it open.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, 4096, FileOptions.Asynchronous);
        // Size is checked before parsing, and throwing JsonException sends an oversized file down
        // the same fallback path as malformed content.
        if (stream.Length > MaximumFileSize) throw new JsonException("Playback preferences are too large.");
        var preferences = await JsonSerializer.DeserializeAsync<DevicePlaybackPreferences>(stream, Json, ct)
                          ?? throw new JsonException("Playback preferences are missing.");
        preferences.Validate();
        // A stored file without a method priority gets the default order, while a stored order is
        // returned as is.
        return preferences.MethodPriority is not null
            ? preferences
            : preferences with { MethodPriority = DevicePlaybackPreferences.DefaultMethodPriority() };
    }

    public Task WriteAsync(DevicePlaybackPreferences preferences, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        preferences.Validate();
        return UpdateAsync(async path =>
        {
            // A null MethodPriority in the argument keeps the stored order, read under the gate.
            // If the file is absent, the order comes from CreateDefault.
            if (preferences.MethodPriority is not null) return preferences;
            try
            {
                var current = await ReadFileAsync(path, ct);
                return preferences with { MethodPriority = current.MethodPriority };
            }
            catch (Exception exception) when (exception is JsonException or ArgumentException)
            {
                // A corrupt or invalid stored file supplies the default order instead of failing
                // the write, while IO errors still propagate.
                return preferences with { MethodPriority = DevicePlaybackPreferences.DefaultMethodPriority() };
            }
        }, ct);
    }

    public Task SetMethodPriorityAsync(string[]? order, CancellationToken ct = default)
    {
        DevicePlaybackPreferences.ValidateMethodPriority(order);
        return UpdateAsync(async path =>
        {
            // Unlike WriteAsync, a corrupt current file is not caught here, so this update fails
            // rather than overwriting it.
            var current = await ReadFileAsync(path, ct);
            return current with { MethodPriority = order };
        }, ct);
    }

    private async Task UpdateAsync(Func<string, Task<DevicePlaybackPreferences>> update, CancellationToken ct)
    {
        // Writes need a location, so a missing one throws here, unlike reads.
        var path = ResolvePath() ??
                   throw new InvalidOperationException("The device playback preferences location is unavailable.");
        var gate = FileGates.GetOrAdd(path, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        string? temporary = null;
        try
        {
            var updated = await update(path);
            var directory = Path.GetDirectoryName(path)!;
            Directory.CreateDirectory(directory);
            // The temp file sits in the target directory under a GUID name, so the final Move
            // stays on one volume and concurrent writers do not collide.
            temporary = Path.Combine(directory, $".{FileName}.{Guid.NewGuid():N}.tmp");
            // CreateNew fails rather than reuse an existing file. On non-Windows systems the file
            // is created readable and writable by its owner only.
            await using var stream = new FileStream(temporary, new FileStreamOptions
            {
                Mode = FileMode.CreateNew, Access = FileAccess.Write,
                Share = FileShare.None, Options = FileOptions.Asynchronous,
                UnixCreateMode = OperatingSystem.IsWindows()
                    ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite
            });
            await JsonSerializer.SerializeAsync(stream, updated, Json, ct);
            await stream.FlushAsync(ct);
            // Flush(true) asks the OS to write the data to disk before the replace. The explicit
            // dispose closes the handle before Move, which makes the later await using dispose a
            // no-op.
            stream.Flush(true);
            await stream.DisposeAsync();
            // This is the last cancellation point, so a cancelled update leaves the old file
            // untouched.
            ct.ThrowIfCancellationRequested();
            File.Move(temporary, path, overwrite: true);
            // The variable is cleared only after a successful move, so on any earlier failure the
            // finally block deletes the temp file.
            temporary = null;
        }
        finally
        {
            if (temporary is not null)
            {
                try
                {
                    // Cleanup IO and access errors are swallowed so they do not replace the
                    // original exception, and the gate is released either way.
                    File.Delete(temporary);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                }
            }

            gate.Release();
        }
    }

    private string? ResolvePath()
    {
        // The callback is invoked on every call, so the location can differ between operations.
        var value = options.Value.DevicePlaybackPreferencesFile?.Invoke();
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Relative paths are rejected. GetFullPath normalises segments such as "..", so equivalent
        // spellings map to one gate key.
        if (!Path.IsPathFullyQualified(value))
            throw new InvalidOperationException("The device playback preferences location must be under effective AppData.");
        return Path.GetFullPath(value);
    }
}
