namespace Galtevel.Abstractions.Models.Domain.Constants;

/// <summary>How an archive is opened: by its own headers, or interpreted with the given options.</summary>
public enum ArchiveOpenMode
{
    Native = 1,
    Interpreted
}

/// <summary>The code page of the file names inside a zip archive.</summary>
public enum ZipFileNameCodePage
{
    Utf8 = 65001,
    Gbk = 936,
    ShiftJis = 932
}

/// <summary>The code page a zip archive's password is encoded with.</summary>
public enum ZipPasswordCodePage
{
    Utf8 = 65001,
    Gbk = 936,
    ShiftJis = 932
}
