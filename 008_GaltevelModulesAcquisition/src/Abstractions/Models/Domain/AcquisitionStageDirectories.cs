namespace Galtevel.Modules.Acquisition.Abstractions.Models.Domain;

/// <summary>
/// Layout written by <c>AcquisitionEntryActivity</c> as the very first action of every
/// run. Top-level keys are <c>AcquisitionPartPreparedData.Id</c> so each part gets its
/// own scratch folder — a series task with three parts produces three parallel folders
/// in every stage's <c>rootDir</c>, and the retry-all / retry-failed handlers know which
/// part was actually in flight at the moment of failure (the activityTypeName field
/// alone can't disambiguate because the selected activity type set is task-level, not
/// part-level).
/// </summary>
public sealed record AcquisitionStageDirectories
{
    /// <summary>
    /// Stays 1 when stored state omits the field, because the initializer runs before
    /// System.Text.Json assigns properties.
    /// </summary>
    public int Version { get; init; } = 1;
    /// <summary>
    /// Stays 0 if omitted from the stored state.
    /// </summary>
    public int TaskId { get; init; }

    /// <summary>
    /// Per-part directory trees keyed by <c>AcquisitionPartPreparedData.Id</c>. Each
    /// entry holds the three stage paths for that part, already sorted by sortNumber
    /// and resolved against the config.
    /// </summary>
    public Dictionary<string, AcquisitionPartDirectories> Parts { get; init; } = new();
}

/// <summary>
/// Per-part stage paths. <see cref="Download"/> / <see cref="Processing"/> /
/// <see cref="Delivery"/> are discriminator-named returns from
/// <c>AcquisitionStagesConfig.ResolveStaticPaths</c>; activities (and tests) read the
/// path by name rather than by positional index so the field meaning stays explicit.
/// </summary>
public sealed record AcquisitionPartDirectories
{
    /// <summary>
    /// Each stage entry is nullable, so a part may lack any of them; readers must null-check before
    /// using Path.
    /// </summary>
    public AcquisitionStageDirectory? Download { get; init; }
    public AcquisitionStageDirectory? Processing { get; init; }
    public AcquisitionStageDirectory? Delivery { get; init; }
}
