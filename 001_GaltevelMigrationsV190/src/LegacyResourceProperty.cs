namespace Galtevel.Migrations.V190;

#region 1.9.0 Resource Constraints and BOM Models

/// <summary>
/// Legacy property types for 1.9.0 migration (different numbering than current)
/// </summary>
public enum LegacyResourceProperty
{
    /// <summary>
    /// Values match data stored by the earlier version; renumbering would misread migrated records.
    /// </summary>
    ReleaseDt = 4,
    Publisher = 5,
    Name = 6,
    Language = 7,
    Volume = 8,
    Original = 9,
    Series = 10,
    Tag = 11,
    /// <summary>
    /// Numbering has gaps; do not fill them.
    /// </summary>
    CustomProperty = 14,
    Favorites = 22,
    Cover = 23
}
#endregion
