using Galtevel.RenviRix.Models.Constants;

namespace Galtevel.RenviRix.Business.Components.Downloader.Abstractions.Components;

/// <summary>One site's download of one task.</summary>
public interface IDownloader
{
    ThirdPartyId ThirdPartyId { get; }
}
