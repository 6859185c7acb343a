using Galtevel.Modules.Acquisition.Abstractions.Models.Domain;

namespace Galtevel.Modules.Acquisition.Components;

/// <summary>
/// The built-in acquisition recipes: the download, processing and delivery stages of a task, in
/// order. The seeder adds those whose activity kinds are registered.
/// </summary>
public static class AcquisitionRecipeCatalog
{
    public static IEnumerable<AcquisitionRecipe> All() =>
    [
        new("Download and deliver",
            [new("Acquisition.Download"), new("Acquisition.Deliver")],
            "Downloads the task's sources and moves the result into the library."),
        new("Download, process and deliver",
            [new("Acquisition.Download"), new("Acquisition.Process"), new("Acquisition.Deliver")],
            "Downloads the task's sources, extracts and arranges the files, then moves them into the library."),
    ];
}
