/*
 * Adds an optional, settable download URL to the inherited component version record type.
 */
using Galtevel.RenviRix.Business.Components.Dependency.Abstractions;

namespace Galtevel.RenviRix.Business.Components.Dependency.Implementations.SevenZip.Models;

public record SevenZipVersion : DependentComponentVersion
{
    public string? DownloadUrl { get; set; }
}
