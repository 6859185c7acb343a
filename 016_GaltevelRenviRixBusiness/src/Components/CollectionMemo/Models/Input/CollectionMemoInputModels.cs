/*
 * Input shapes for memo edits, checked by data annotations: a required name of at most 512
 * characters, and a range in which only Start is required.
 */
using System.ComponentModel.DataAnnotations;

namespace Galtevel.RenviRix.Business.Components.CollectionMemo.Models.Input;

public class CollectionMemoTargetInputModel
{
    [Required, MaxLength(512)]
    public string Name { get; set; } = null!;
}

public class CollectionMemoRangeInputModel
{
    [Required]
    public string Start { get; set; } = null!;
    public string? End { get; set; }
    public string? Label { get; set; }
    public string? Note { get; set; }
}
