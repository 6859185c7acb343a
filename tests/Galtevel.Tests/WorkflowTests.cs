/*
 * Starts the app and uses its service provider to check that the workflow registries hold the
 * expected item types and the status-change trigger. It then saves a workflow definition through
 * the definition service and reads it back.
 */
using Galtevel.Modules.Workflow.Abstractions.Components;
using Galtevel.Modules.Workflow.Abstractions.Models.Input;
using Galtevel.Modules.Workflow.Abstractions.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Galtevel.Tests;

public sealed class WorkflowTests
{
    [Fact]
    public async Task Starts_with_the_workflow_module_its_item_types_and_triggers_registered()
    {
        using var factory = new GaltevelAppFactory();
        using var client = factory.CreateClient();

        var itemTypes = factory.Services.GetRequiredService<IWorkflowItemTypeRegistry>();
        // Each type name is also the assertion message, so a failure names the missing item type.
        foreach (var itemType in new[] { "item.acquisition", "item.acquisition.statusChange", "item.subscription.any",
                     "item.pixiv.illust", "item.exhentai.gallery", "item.searchQuery", "item.downloader.completed", "item.postParser.task" })
            Assert.True(itemTypes.TryGet(itemType, out _), itemType);
        Assert.True(factory.Services.GetRequiredService<IWorkflowTriggerRegistry>().TryGet("acquisition.statusChanged", out var trigger));
        // Links the trigger to an item type by its payload CLR type; Single throws unless exactly
        // one registered item type has that type.
        Assert.Equal("item.acquisition.statusChange", itemTypes.All.Single(t => t.ClrType == trigger.PayloadType).ItemType);

        // The definition service comes from a created scope, which is disposed when the test ends.
        using var scope = factory.Services.CreateScope();
        var definitions = scope.ServiceProvider.GetRequiredService<IWorkflowDefinitionService>();
        var added = await definitions.Add(new WorkflowDefinitionDetailAddInputModel
        {
            Name = "On status change", TriggerKind = trigger.Kind, Activities = [new() { Kind = "Acquisition.Download" }]
        });
        var stored = await definitions.Get(added.Id);
        // Assert.Single fails unless exactly one activity comes back, so the stored definition
        // neither dropped nor duplicated the one added.
        Assert.Equal("Acquisition.Download", Assert.Single(stored!.Activities).Kind);
    }
}
