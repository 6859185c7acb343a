using Galtevel.Modules.Acquisition.Abstractions.Models.Db;
using Galtevel.Modules.Acquisition.Abstractions.Models.Domain.Constants;
using Galtevel.Modules.Workflow.Abstractions.Models.View;
namespace Galtevel.Modules.Acquisition.Abstractions.Services;

/// <summary>
/// Recipe 综合展示视图。<br/>
/// 默认不返回 Steps 详情（前端列表只需摘要）；详情走 <see cref="IAcquisitionRecipeRegistrar.GetRecipeAsync"/>。
/// </summary>
public record AcquisitionRecipeSummary(
    int DefinitionId,
    string Name,
    bool IsBuiltin,
    List<string> StepKinds)
{
    public string? Description { get; init; }

    /// <summary>多语言描述 key（如 'galtevel.acquisition.bangumiSubject.av.desc'）。前端按 locale 取翻译。</summary>
    public string? DescriptionKey { get; init; }

    /// <summary>该 recipe 适用的 lead kind 列表（如 ['anime-video'] / ['manga-chapter','anime-episode']）。前端按当前 lead kind 过滤展示。</summary>
    public List<AcquisitionLeadKind> ApplicableLeadKinds { get; init; } = [];

    /// <summary>
    /// Starts as a fresh result object, so a summary built without running validation still gives
    /// callers and the serializer a non-null value.
    /// </summary>
    public WorkflowValidationResult Validation { get; init; } = new();
}
