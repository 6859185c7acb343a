namespace Galtevel.RenviRix.Business.Resources;

/// <summary>Text keys the business layer reports as error codes, with their English text.</summary>
internal static class Localization
{
    internal const string ArchiveProbeIncomplete = "The archive could not be inspected completely within its limits.";
}
