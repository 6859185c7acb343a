using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain.Constants;

namespace Galtevel.Modules.Workflow.Abstractions.Components
{
  /// <summary>
  /// The single contract every workflow step satisfies.
  /// Long-running work must accept <c>ct</c> and bail out on cancellation.
  /// </summary>
  public interface IWorkflowActivity
  {
    /// <summary>Stable id this activity is registered under (e.g. "Resource.DeleteFromDb").</summary>
    string Kind { get; }

    /// <summary>Localisation key for the activity card header. The frontend renders this via i18n.</summary>
    string DisplayName { get; }

    /// <summary>
    /// Category is required with no default, unlike Group's optional neighbours below.
    /// </summary>
    WorkflowActivityCategory Category { get; }

    /// <summary>Cross-module grouping for the activity picker UI — independent of Kind namespace.</summary>
    string Group { get; }

    /// <summary>Optional secondary localisation key for a longer description.</summary>
    string? Description => null;

    /// <summary>Optional longer G11n text key; same fallback rules as DisplayName.</summary>
    string? DescriptionKey => null;

    /// <summary>
    /// Process a single item of the run's item stream.
    /// </summary>
    Task<WorkflowItemOutcome> ProcessItemAsync(
        WorkflowExecutionContext ctx,
        object item,
        CancellationToken ct);

    /// <summary>
    /// Optional config-time validation. Default returns no issues.
    /// </summary>
    Task<IReadOnlyList<WorkflowValidationIssue>> ValidateConfigAsync(
        WorkflowValidationContext context, CancellationToken ct)
      => Task.FromResult<IReadOnlyList<WorkflowValidationIssue>>([]);

    /// <summary>
    /// Item <c>Kind</c> strings the activity expects to receive in its run item stream.
    /// Empty (the default) means "unconstrained".
    /// </summary>
    IReadOnlyList<string> AcceptedInputItemTypes => [];

    /// <summary>
    /// Marker interface that identifies this activity's item stream as a chain artifact.
    /// Default is <c>null</c>.
    /// </summary>
    System.Type? AcceptedItemInterface => null;

    /// <summary>
    /// Whether the activity's output item type matches its input item type. See
    /// <see cref="WorkflowItemTypeBehavior"/>.
    /// </summary>
    WorkflowItemTypeBehavior OutputBehavior => WorkflowItemTypeBehavior.Passthrough;

    /// <summary>How many output items one input item produces. See <see cref="WorkflowActivityCardinality"/>.</summary>
    WorkflowActivityCardinality Cardinality => WorkflowActivityCardinality.OneToOne;

    /// <summary>Whether this activity destroys data — surfaced as a flag on the catalog UI.</summary>
    bool IsDestructive => false;

    /// <summary>
    /// The type the activity always emits, if any. Default is <c>null</c>.
    /// </summary>
    string? FixedOutputItemType => null;

    /// <summary>
    /// Compute the output type the activity will produce, given its current config JSON and the
    /// next activity's required input type (or <c>null</c> if this is the last step).
    /// Default implementation returns <paramref name="nextActivityRequiredType"/>.
    /// </summary>
    string? ResolveAdaptedOutputType(string? configJson, string? nextActivityRequiredType) => nextActivityRequiredType;
  }
}
