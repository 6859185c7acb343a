namespace Galtevel.Modules.Acquisition.Abstractions.Models.Domain;

/// <summary>
/// A single node in a <see cref="AcquisitionRecipe"/>. Each step is the
/// <see cref="Kind"/> of activity the host pipeline composes the workflow out of, plus
/// an opaque JSON config bag the host parses into its own per-kind options type before
/// passing it to the activity factory.
/// </summary>
public record AcquisitionRecipeStep(
    string Kind,
    /// <summary>
    /// JSON-encoded per-step config. The host owns the schema; this layer treats the
    /// payload as opaque so the registry contract stays stable across recipe shapes.
    /// </summary>
    string? ConfigJson = null);

/// <summary>
/// A named bundle of step kinds, in execution order, that fully describes how the host
/// turns an acquisition task into a live downloader call and back into deliverable
/// artifacts. Recipes are registered once at host startup and looked up at every
/// workflow seed / fill / rebind site.
/// </summary>
public record AcquisitionRecipe(
    /// <summary>
    /// Logical identifier persisted on <c>Task.WorkflowDefinitionKey</c>. Stable across
    /// process restarts — this is the value the host pins onto each task at seed time so
    /// later recipe-resolution still finds the original shape even if the registry has
    /// been replaced.
    /// </summary>
    string Name,
    /// <summary>
    /// Ordered list of step kinds. Adjacent entries must compose — the host composer
    /// throws at build time only when a kind has no activity factory registered.
    /// </summary>
    IReadOnlyList<AcquisitionRecipeStep> Steps,
    string? Description = null,
    /// <summary>
    /// Optional <c>UiAdditionalItem</c> key the host passes through when rendering the
    /// recipe in a settings/diagnostic view. Not used by the workflow runtime itself.
    /// </summary>
    string? DescriptionKey = null,
    bool SeedOnStartup = true);
