/*
 * Declares the CoverSaveMode enumeration among the model constants.
 */
namespace Galtevel.RenviRix.Models.Constants;

public enum CoverSaveMode
{
}
