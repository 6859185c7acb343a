/*
 * Declares a sealed record with no members, so any two of its instances compare equal.
 */
namespace Galtevel.Modules.Acquisition.Abstractions.Components;

public sealed record AcquisitionStepOutcome;
