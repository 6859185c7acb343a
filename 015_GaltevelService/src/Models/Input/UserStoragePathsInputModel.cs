/*
 * Holds path strings; Paths starts as an empty array, never null by default.
 */
namespace Galtevel.Service.Models.Input;

public record UserStoragePathsInputModel
{
    public string[] Paths { get; set; } = [];
}
