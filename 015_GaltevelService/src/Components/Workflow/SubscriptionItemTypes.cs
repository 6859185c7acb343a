/*
 * Declares five workflow item types. Each pairs a string key with a readable label and the CLR
 * type that carries that item's data. The three subscription keys all use SubscriptionItem as
 * their CLR type, so only the ItemType string tells them apart.
 */
using Galtevel.RenviRix.Business.Workflow;
using Galtevel.Modules.Workflow.Abstractions.Components;

namespace Galtevel.Service.Components.Workflow;

public class SubscriptionAnyItemTypeDescriptor : IWorkflowItemTypeDescriptor
{
    public string ItemType => "item.subscription.any";
    public string DisplayName => "Subscription item (any source)";
    /// <summary>
    /// Same CLR type as the two source-specific descriptors below.
    /// </summary>
    public Type ClrType => typeof(Galtevel.Modules.Subscription.Abstractions.Models.Domain.SubscriptionItem);
}

public class PixivIllustItemTypeDescriptor : IWorkflowItemTypeDescriptor
{
    public string ItemType => "item.pixiv.illust";
    public string DisplayName => "Pixiv illustration";
    public Type ClrType => typeof(Galtevel.Modules.Subscription.Abstractions.Models.Domain.SubscriptionItem);
}

public class ExHentaiGalleryItemTypeDescriptor : IWorkflowItemTypeDescriptor
{
    public string ItemType => "item.exhentai.gallery";
    public string DisplayName => "ExHentai gallery";
    public Type ClrType => typeof(Galtevel.Modules.Subscription.Abstractions.Models.Domain.SubscriptionItem);
}

public class SearchQueryItemTypeDescriptor : IWorkflowItemTypeDescriptor
{
    public string ItemType => "item.searchQuery";
    public string DisplayName => "Search query";
    /// <summary>
    /// Search queries and completed downloads each map to their own payload type rather than
    /// SubscriptionItem.
    /// </summary>
    public Type ClrType => typeof(Galtevel.RenviRix.Business.Workflow.WorkflowQueryItem);
}

public class DownloaderCompletedItemTypeDescriptor : IWorkflowItemTypeDescriptor
{
    public string ItemType => "item.downloader.completed";
    public string DisplayName => "Downloader: completed task";
    /// <summary>
    /// System.Type is fully qualified here, but it names the same type as Type in the other
    /// descriptors.
    /// </summary>
    public System.Type ClrType => typeof(Galtevel.RenviRix.Business.Workflow.DownloaderCompletedPayload);
}
