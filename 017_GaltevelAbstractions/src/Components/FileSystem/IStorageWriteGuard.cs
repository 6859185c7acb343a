namespace Galtevel.Abstractions.Components.FileSystem;

/// <summary>
/// Admits and watches writes to local storage (free space, unavailable volumes) on behalf of an
/// owner; a refusal is a <see cref="LocalStorageException"/>.
/// </summary>
public interface IStorageWriteGuard
{
    Task CheckAsync(string path, StorageWriteContext context, CancellationToken ct);

    Task<T> RunAsync<T>(IReadOnlyList<string> paths, StorageWriteContext context,
        Func<CancellationToken, Task<T>> write, CancellationToken ct);

    Task CopyFileAsync(Stream source, Stream destination, string destinationPath, StorageWriteContext context,
        CancellationToken ct);
}
