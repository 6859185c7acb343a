/*
 * Request body pairing a library epoch with a paused flag.
 */
namespace Galtevel.Service.Controllers;

public sealed record ManagedMetadataControlInput(string LibraryEpoch, bool Paused);
