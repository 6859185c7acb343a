/*
 * Stores one numbered revision of a plan as JSON, with its source key, source JSON, source hash,
 * evidence, reason and creation time.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Galtevel.Modules.Acquisition.Abstractions.Models.Db;

public sealed class ProcessingPlanRevisionDbModel
{
    [Key]
    public string Id { get; set; } = "";
    public string SourceKey { get; set; } = "";
    public string SourceJson { get; set; } = "";
    public string SourceHash { get; set; } = "";
    public int Revision { get; set; }
    public string PlanJson { get; set; } = "";
    /// <summary>
    /// Nullable, unlike PlanJson, so a revision may have no original plan.
    /// </summary>
    public string? OriginalPlanJson { get; set; }
    /// <summary>
    /// Defaults to an empty JSON array, so a row without evidence still holds valid JSON.
    /// </summary>
    public string EvidenceJson { get; set; } = "[]";
    public string Reason { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}
