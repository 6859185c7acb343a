using Galtevel.Abstractions.Models.Domain;

namespace Galtevel.RenviRix.Business.Extensions;

public static class ResourceSearchFilterExtensions
{
    /// <summary>A filter constrains a search only when it names a known property and carries a value.</summary>
    public static bool IsValid(this ResourceSearchFilter filter) => filter.Property != null && filter.DbValue != null;
}
