/*
 * Holds the title and list of download resources read from an LLM response, each resource carrying
 * a link, optional code and password, and drive kind.
 */
using Galtevel.Modules.Acquisition.Abstractions.Models.Domain.Constants;

namespace Galtevel.RenviRix.Business.Components.PostParser.Models.Domain;

public class DownloadInfoLlmResponse
{
    public string? Title { get; set; }
    public List<DownloadInfoResource>? Resources { get; set; }
}

public class DownloadInfoResource
{
    public string? Link { get; set; }
    public string? Code { get; set; }
    public string? Password { get; set; }

    public AcquisitionDriveKind DriveKind { get; set; }
}
