/*
 * Exception signalling an invalid activity configuration, optionally wrapping the underlying
 * cause.
 */
using System.Text.Json.Nodes;

namespace Galtevel.Modules.Workflow.Abstractions.Components;

public class WorkflowActivityConfigException : Exception
{
    public WorkflowActivityConfigException(string message, Exception? innerException = null) : base(message, innerException)
    {
    }
}
