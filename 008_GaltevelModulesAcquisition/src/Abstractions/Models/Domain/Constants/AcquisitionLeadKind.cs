namespace Galtevel.Modules.Acquisition.Abstractions.Models.Domain.Constants;

/// <summary>What an acquisition starts from.</summary>
public enum AcquisitionLeadKind
{
    Link = 1,
    Torrent = 2,
    Magnet = 3,
    Post = 4,
    LocalFolder = 5
}
