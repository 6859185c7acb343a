/*
 * Registers the workflow module against a DbContext type the caller chooses, so every generic
 * service is closed over that one context. Registries, the scheduling-policy resolver and the
 * source index cursor are singletons shared by all scopes. Runners, queries, the event bus,
 * definition services and recovery services are scoped.
 */
using Galtevel.Modules.Workflow.Abstractions.Components;
using Galtevel.Modules.Workflow.Abstractions.Services;
using Galtevel.Modules.Workflow.Components;
using Galtevel.Modules.Workflow.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Galtevel.Modules.Workflow.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>Register Workflow module services.</summary>
    public static IServiceCollection AddWorkflow<TDbContext>(this IServiceCollection services)
        where TDbContext : DbContext
    {
        // Registries are singletons.
        services.AddSingleton<IWorkflowTriggerRegistry, WorkflowTriggerRegistry>();
        services.AddSingleton<IWorkflowActivityRegistry, WorkflowActivityRegistry>();
        services.AddSingleton<IWorkflowItemTypeRegistry, WorkflowItemTypeRegistry>();
        services.AddSingleton<WorkflowRunSchedulingPolicyResolver>();
        // Scoped while it depends on the singleton activity registry; a singleton that took a
        // scoped service from here would keep one instance beyond its scope.
        services.AddScoped<WorkflowActivityRuntimeRegistry>();
        services.AddScoped<WorkflowRunActionRegistry>();

        // Source index & output query — singleton cursor + scoped queries
        services.AddSingleton<WorkflowSourceIndexCursor>();
        services.AddScoped<WorkflowSourceIndex<TDbContext>>();
        services.AddScoped<WorkflowOutputQueryService<TDbContext>>();
        services.AddScoped<IWorkflowValidationService, WorkflowValidationService>();

        // Orchestrator & event bus
        services.AddScoped<WorkflowRunner<TDbContext>>();
        services.AddScoped<IWorkflowEventBus, WorkflowEventBus<TDbContext>>();
        services.AddScoped<IWorkflowDefinitionService, WorkflowDefinitionService<TDbContext>>();

        // Process-interruption recovery.
        services.AddScoped<WorkflowRunRehydrator<TDbContext>>();
        services.AddScoped<IWorkflowRunResumer, WorkflowRunResumer<TDbContext>>();
        // Returns the same collection for chaining. Calling this twice appends duplicate
        // registrations, and resolving a single service then yields the last one.
        return services;
    }
}
