/*
 * Immutable record that pairs a workflow item type key with a display name and CLR type.
 */
using Galtevel.Modules.Workflow.Abstractions.Components;

namespace Galtevel.RenviRix.Business.Components.PostParser.Workflow;

public sealed record PostParserItemTypeDescriptor(
    string ItemType,
    string DisplayName,
    Type ClrType
) : IWorkflowItemTypeDescriptor;
