using Galtevel.Abstractions.Components.Localization;
using Galtevel.Abstractions.Models.Domain.Constants;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Galtevel.Abstractions.Components.Tasks;

/// <summary>A background task the program runs by itself, every interval while it is enabled.</summary>
public abstract class AbstractPredefinedBTaskBuilder(IServiceProvider services, IGaltevelLocalizer localizer)
{
    protected IServiceProvider Services { get; } = services;
    protected IGaltevelLocalizer Localizer { get; } = localizer;

    public abstract string Id { get; }
    public abstract bool IsEnabled();
    public abstract TimeSpan? GetInterval();
    public abstract Task RunAsync(BTaskArgs args);
}

/// <summary>What one run of a task gets: the services, its cancellation, and its tracked state to update.</summary>
public sealed class BTaskArgs(IServiceProvider serviceProvider, BTaskHandler handler, CancellationToken cancellationToken)
{
    public IServiceProvider ServiceProvider { get; } = serviceProvider;
    public CancellationToken CancellationToken { get; } = cancellationToken;

    public Task UpdateTask(Action<BTask> update)
    {
        lock (handler) update(handler.Task);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Runs each predefined task while the program runs, tracked in the task manager under its id:
/// after each interval one run, then the next interval; a failed run is kept as Error and the task
/// goes on.
/// </summary>
public sealed class PredefinedBTaskHost(IEnumerable<AbstractPredefinedBTaskBuilder> builders, BTaskManager manager,
    IServiceScopeFactory scopes) : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
        Task.WhenAll(builders.Where(b => b.GetInterval() is not null).Select(b => RunAsync(b, stoppingToken)));

    private async Task RunAsync(AbstractPredefinedBTaskBuilder builder, CancellationToken ct)
    {
        var handler = new BTaskHandler(builder.Id) { HasAttachedExecution = true };
        manager.Add(handler);
        try
        {
            while (true)
            {
                await Task.Delay(builder.GetInterval()!.Value, ct);
                if (!builder.IsEnabled()) continue;
                handler.Task.Status = BTaskStatus.Running;
                using var scope = scopes.CreateScope();
                try
                {
                    await builder.RunAsync(new BTaskArgs(scope.ServiceProvider, handler, ct));
                    handler.Task.Status = BTaskStatus.Completed;
                    handler.Task.Error = null;
                }
                catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    handler.Task.Status = BTaskStatus.Error;
                    handler.Task.Error = e.Message;
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            handler.Task.Status = BTaskStatus.Cancelled;
        }
    }
}
