/*
 * Maps children by class, as strings, from optional before and after objects.
 */
namespace Galtevel.Modules.DataSync.Abstractions;

public interface IDataSyncKindCodec
{
    IReadOnlyDictionary<string, string> MapChildrenByClass(object? before, object? after);
}
