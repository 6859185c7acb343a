/*
 * Tag value made of a group and a name, compared by value.
 */
namespace Galtevel.Modules.StandardValue.Models.Domain;

public record TagValue(string Group, string Name);
