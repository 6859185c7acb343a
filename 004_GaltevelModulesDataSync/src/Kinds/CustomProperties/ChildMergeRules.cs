/*
 * Internal ChildListKind enumeration and ChildMergeRules record for merging custom-property
 * children.
 */
namespace Galtevel.Modules.DataSync.Kinds.CustomProperties;

internal enum ChildListKind
{
}

internal sealed record ChildMergeRules;
