namespace Galtevel.Abstractions.Components.FileSystem;

/// <summary>A local storage failure named by a stable code such as LOCAL_STORAGE_FULL.</summary>
public sealed class LocalStorageException(string code) : IOException(code)
{
    public string Code { get; } = code;
}

public static class LocalStorageFailures
{
    /// <summary>
    /// The code of a local storage failure, or null: a LocalStorageException gives its own code and
    /// an IOException for a full disk (ENOSPC on Unix, ERROR_DISK_FULL or ERROR_HANDLE_DISK_FULL
    /// on Windows) gives LOCAL_STORAGE_FULL.
    /// </summary>
    public static string? Code(Exception error) => error switch
    {
        LocalStorageException local => local.Code,
        IOException io when (OperatingSystem.IsWindows()
            ? (io.HResult & 0xFFFF) is 0x70 or 0x27
            : io.HResult == 28) => "LOCAL_STORAGE_FULL",
        _ => null
    };
}
