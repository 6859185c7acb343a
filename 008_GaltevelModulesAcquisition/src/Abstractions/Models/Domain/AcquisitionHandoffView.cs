using Galtevel.Modules.Acquisition.Abstractions.Models.Db;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Galtevel.Modules.Acquisition.Abstractions.Models.Domain;

/// <summary>
/// Acq-native handoff 视图。Id/Source 来自 handoff 行；Status/Code 是
/// acq handoff 语境下的业务描述；AcquisitionTaskId 是已 link 下游 acq task 行的辅助指针；
/// UpdatedAt 是 handoff 自身的修改时间（row.UpdatedAt）。
/// </summary>
public sealed record AcquisitionHandoffView(
    string Id,
    WorkflowSourceRef Source,
    string Status,
    string Code,
    int? AcquisitionTaskId,
    [property: JsonConverter(typeof(IsoDateTimeConverter))] DateTime UpdatedAt)
{
    /// <summary>
    /// SpecifyKind only relabels the value and does not shift the clock, so stored times are taken
    /// to already be UTC. The Utc kind makes IsoDateTimeConverter write a trailing Z.
    /// </summary>
    public static AcquisitionHandoffView From(AcquisitionHandoffDbModel row) =>
        new(row.Id,
            new WorkflowSourceRef(row.SourceModule, row.SourceKind, row.SourceId, row.SourceRevision),
            row.Status,
            row.Code,
            row.AcquisitionTaskId,
            // DB 读回来的 Kind=Unspecified，显式按 UTC 解释后再交付给调用方。
            DateTime.SpecifyKind(row.UpdatedAt, DateTimeKind.Utc));
}
