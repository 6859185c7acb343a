using Galtevel.Modules.DataSync.Identity;

namespace Galtevel.Modules.DataSync.Merging;

/// <summary>
/// The result of applying a local revision. It holds:
/// <list type="bullet">
/// <item>the normalized revision (<c>LocalHash</c>);</item>
/// <item>the shared projection (<c>SharedHash</c>, which is exported);</item>
/// <item>whether normalization corrected the edit;</item>
/// <item>the publication descriptor for the backend.</item>
/// </list>
/// </summary>
public sealed record DataSyncAppliedRevision(
  DataSyncVersionVector Vv,
  DataSyncEditorRef LastEditor,
  string LocalHash,
  string SharedHash,
  DataSyncPublication Publication,
  bool NormalizationChanged);
