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
}
