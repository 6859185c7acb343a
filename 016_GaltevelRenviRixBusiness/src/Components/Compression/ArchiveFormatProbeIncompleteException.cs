/*
 * IOException subtype that carries a string Code, which defaults to "ArchiveProbeIncomplete" when
 * the caller passes none.
 */
namespace Galtevel.RenviRix.Business.Components.Compression;

public sealed class ArchiveFormatProbeIncompleteException : IOException
{
    public ArchiveFormatProbeIncompleteException(string message, string code = "ArchiveProbeIncomplete") : base(message)
        => Code = code;

    public string Code { get; }
}
