/*
 * Registers the post parser's services for dependency injection. The forum client, AI chat client
 * factory, prompt contributors, validators and pricing are singletons, and the database-backed
 * cache, workflow and task services are scoped. Call it once while building the service
 * collection.
 */
using Bootstrap.Components.Orm;
using Galtevel.Modules.AI.Components;
using Galtevel.Modules.PostParser.Services;
using Galtevel.Modules.ThirdParty.ThirdParties.SoulPlus;
using Galtevel.RenviRix.Business.Components.PostParser.Fetchers;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Db;
using Galtevel.RenviRix.Business.Components.PostParser.Services;
using Galtevel.RenviRix.Business.Components.PostParser.Workflow;
using Microsoft.Extensions.DependencyInjection;

namespace Galtevel.RenviRix.Business.Components.PostParser.Extensions;

public static class PostParserServiceCollectionExtensions
{
    /// <summary>
    /// The parser tasks, the background parser started with the program, the forum client and its site rules.
    /// The task manager and the HTTP client factory come from the start, which registers them first.
    /// </summary>
    public static IServiceCollection AddPostParser(this IServiceCollection services)
    {
        services.AddSingleton<SoulPlusClient>();
        services.AddSingleton<AiChatClientFactory>();
        services.AddSingleton<PostParserTaskExecutionGate>();
        services.AddSingleton<SoulPlusPostAnalysisPromptContributor>();
        // Both interfaces resolve to the same SoulPlusPostAnalysisPromptContributor singleton, so
        // prompt contribution and decision validation share one instance.
        services.AddSingleton<IPostAnalysisPromptContributor>(sp => sp.GetRequiredService<SoulPlusPostAnalysisPromptContributor>());
        services.AddSingleton<IPostContentDecisionValidator>(sp => sp.GetRequiredService<SoulPlusPostAnalysisPromptContributor>());
        services.AddSingleton<IPostContentEvidenceCanonicalizer, SoulPlusPostEvidenceCanonicalizer>();
        services.AddSingleton<ISharedContentPurchasePricing, SoulPlusPurchasePricing>();
        // Scoped lifetimes give each scope its own instances, used with that scope's
        // GaltevelDbContext.
        services.AddScoped<FullMemoryCacheResourceService<GaltevelDbContext, PostParserTaskDbModel, int>>();
        services.AddScoped<PostParserWorkflowService<GaltevelDbContext>>();
        services.AddScoped<IPostParserTaskService, PostParserTaskService<GaltevelDbContext>>();
        // The hosted service is registered as a singleton and then handed to the host through that
        // same registration, so the host runs the exact object that other services resolve.
        services.AddSingleton<PostParserHostedService>();
        services.AddHostedService(sp => sp.GetRequiredService<PostParserHostedService>());
        return services;
    }
}
