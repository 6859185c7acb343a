/*
 * A download target: third-party id, task type and key.
 */
using Galtevel.RenviRix.Models.Constants;

namespace Galtevel.RenviRix.Business.Components.Downloader.Models;

public record DownloadTarget(ThirdPartyId ThirdPartyId, int TaskType, string Key);
