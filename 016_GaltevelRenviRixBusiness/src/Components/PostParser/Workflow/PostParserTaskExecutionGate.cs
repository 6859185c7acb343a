/*
 * Holds one shared semaphore that admits only one holder at a time.
 */
namespace Galtevel.RenviRix.Business.Components.PostParser.Workflow;

public sealed class PostParserTaskExecutionGate
{
    public SemaphoreSlim Semaphore { get; } = new(1, 1);
}
