using Galtevel.RenviRix.Models.Constants;

namespace Galtevel.Abstractions.Services;

/// <summary>Looks up a work on an outside site by its key there (an app id, a product code, a subject id).</summary>
public interface IExternalIdentityLookup
{
    ThirdPartyId ThirdPartyId { get; }
    Task<ExternalIdentityDetail?> Lookup(string sourceKey, CancellationToken ct);
}

/// <summary>The name and cover images an outside site gives for a key.</summary>
public sealed record ExternalIdentityDetail(string SourceKey, string? Name, IReadOnlyList<string>? CoverUrls);
