/*
 * Stores one record per source item, keyed by a string Id, with its producer run, a status, an
 * optional acquisition task and an output directory.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Galtevel.Modules.Acquisition.Abstractions.Models.Db;

public sealed class AcquisitionHandoffDbModel
{
    [Key]
    public string Id { get; set; } = "";

    public string SourceModule { get; set; } = "";
    public string SourceKind { get; set; } = "";
    public string SourceId { get; set; } = "";
    public string SourceRevision { get; set; } = "";
    public int ProducerRunId { get; set; }
    /// <summary>
    /// New records start as "queued" unless the caller sets another status.
    /// </summary>
    public string Status { get; set; } = "queued";
    public string Code { get; set; }
    /// <summary>
    /// Stays null until a task is linked, unlike ProducerRunId, which defaults to 0.
    /// </summary>
    public int? AcquisitionTaskId { get; set; }
    public string OutputDirectory { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
