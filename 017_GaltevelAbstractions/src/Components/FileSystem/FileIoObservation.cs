namespace Galtevel.Abstractions.Components.FileSystem;

/// <summary>Observes the file reads and writes done for an owner while the returned scope lasts.</summary>
public interface IFileIoObservationProvider
{
    IDisposable Observe(StorageWriteContext context);
}

public static class FileIoObservationScope
{
    /// <summary>Without a provider nothing is observed and the scope does nothing.</summary>
    public static IDisposable Enter(IFileIoObservationProvider? provider, StorageWriteContext context) =>
        provider?.Observe(context) ?? new StorageWriteScope.Restore(() => { });

    private static readonly AsyncLocal<FileIoObservation?> CurrentObservation = new();

    /// <summary>The innermost observation of the current flow; null outside any.</summary>
    public static FileIoObservation? Current => CurrentObservation.Value;

    /// <summary>
    /// Starts counting the bytes the current flow reads and writes, declaring whether it reads,
    /// writes and deletes files; disposing it makes the outer observation current again.
    /// </summary>
    public static FileIoObservation Begin(bool reads, bool writes, bool deletes) =>
        CurrentObservation.Value = new FileIoObservation(reads, writes, deletes, CurrentObservation.Value,
            outer => CurrentObservation.Value = outer);
}

/// <summary>Bytes read and written during a <see cref="FileIoObservationScope.Begin"/> scope; outer scopes count them too.</summary>
public sealed class FileIoObservation(bool reads, bool writes, bool deletes, FileIoObservation? outer,
    Action<FileIoObservation?> restore) : IDisposable
{
    private long _bytesRead;
    private long _bytesWritten;

    public bool Reads { get; } = reads;
    public bool Writes { get; } = writes;
    public bool Deletes { get; } = deletes;
    public long BytesRead => Interlocked.Read(ref _bytesRead);
    public long BytesWritten => Interlocked.Read(ref _bytesWritten);

    public void Add(long bytesRead, long bytesWritten)
    {
        Interlocked.Add(ref _bytesRead, bytesRead);
        Interlocked.Add(ref _bytesWritten, bytesWritten);
        outer?.Add(bytesRead, bytesWritten);
    }

    public void Dispose() => restore(outer);
}
