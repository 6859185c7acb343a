namespace Galtevel.Service.Components.Federation.MetadataReplicas;

/// <summary>
/// One chunk of a rule scan over a replica generation: the bound it runs to, the last id examined,
/// the ids that matched in this chunk, and whether the scan reached its bound.
/// </summary>
public sealed record ReplicaRuleScan(string Generation, int UpperId, int LastExaminedId, IReadOnlyList<int> MatchedIds, bool Complete);

/// <summary>How a property definition of the replica's catalog is shown: its type, name and order.</summary>
public sealed record ReplicaPropertyDisplay(int Type, string? Name, int Order);
