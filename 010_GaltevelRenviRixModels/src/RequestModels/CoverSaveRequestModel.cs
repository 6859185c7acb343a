/*
 * Carries a Base64 cover image to save, plus overwrite and location options.
 */
using System.ComponentModel.DataAnnotations;
using Galtevel.RenviRix.Models.Constants;

namespace Galtevel.RenviRix.Models.RequestModels;

public class CoverSaveRequestModel
{
    [Required]
    public string Base64Image { get; set; }
    public bool Overwrite { get; set; }
    /// <summary>
    /// Nullable, so a request may omit the location.
    /// </summary>
    public CoverSaveMode? SaveLocation { get; set; }
}
