/*
 * Extends a positional record with two init-only properties that callers must set in an object
 * initializer, since the constructor does not take them.
 */
using Galtevel.Modules.Workflow.Artifacts;

namespace Galtevel.Modules.Acquisition.Abstractions.Models.Domain;

/// <summary>
/// 某次采集步骤起作用的一个已分配目录，连同工作流制品系统赋予的归属（所有权）与依据（证据）。
/// BindingId/Allocation 记下这一条目录来自哪一份绑定与目录分配。
/// </summary>
public sealed record AcquisitionStageDirectory(string Directory, string Ownership, string Evidence)
{
    /// <summary>
    /// Stays null unless an initializer sets it, because null! only silences the nullable warning.
    /// </summary>
    public string BindingId { get; init; } = null!;

    /// <summary>
    /// Also null by default, so code reading it must run after construction includes an
    /// initializer.
    /// </summary>
    public ArtifactDirectoryScope Allocation { get; init; } = null!;
}
