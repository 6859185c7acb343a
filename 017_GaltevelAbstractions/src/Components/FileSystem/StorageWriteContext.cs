namespace Galtevel.Abstractions.Components.FileSystem;

/// <summary>
/// Who a storage write is done for: the owner's kind ("workflow", "downloadTask", ...) and its id.
/// </summary>
public sealed record StorageWriteContext(string OwnerKind, string OwnerId);

/// <summary>
/// The write context that flows with the current asynchronous call, if a caller entered one.
/// </summary>
public static class StorageWriteScope
{
    private static readonly AsyncLocal<StorageWriteContext?> Scope = new();

    public static StorageWriteContext? Current => Scope.Value;

    public static IDisposable Enter(StorageWriteContext context)
    {
        var previous = Scope.Value;
        Scope.Value = context;
        return new Restore(() => Scope.Value = previous);
    }

    internal sealed class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }
}
