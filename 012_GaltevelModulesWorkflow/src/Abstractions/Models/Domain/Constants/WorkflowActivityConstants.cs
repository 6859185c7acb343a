/*
 * Where an enum has members, its first member is the zero default, e.g. a new activity's
 * OnItemError is Fail and a new definition's State is Draft.
 */
namespace Galtevel.Modules.Workflow.Abstractions.Models.Domain.Constants;

public enum WorkflowActivityCategory
{
}

public enum WorkflowItemTypeBehavior
{
    Passthrough
}

public enum WorkflowActivityCardinality
{
    OneToOne
}

public enum WorkflowActivityErrorBehavior
{
    Fail,
    SkipItem
}

public enum WorkflowActivationMode
{
    ReActive
}

public enum WorkflowState
{
    Draft,
    Ready
}
