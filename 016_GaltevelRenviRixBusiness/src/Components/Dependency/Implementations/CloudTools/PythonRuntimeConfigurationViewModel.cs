/*
 * Immutable records pair a Python runtime configuration with its runtime info, an optional error,
 * validity and applied flags, or a label.
 */
using Galtevel.RenviRix.Models.Configs;

namespace Galtevel.RenviRix.Business.Components.Dependency.Implementations.CloudTools;

/// <summary>
/// Error defaults to null, so callers may leave it out.
/// </summary>
public record PythonRuntimeConfigurationViewModel(
    PythonRuntimeConfiguration Configuration,
    PythonRuntimeInfo Runtime,
    string? Error = null);

public record PythonRuntimeValidationViewModel(
    bool IsValid,
    string? Error,
    PythonRuntimeInfo Runtime,
    bool Applied,
    PythonRuntimeConfiguration Configuration);

public record PythonRuntimeCandidateViewModel(
    string Label,
    PythonRuntimeConfiguration Configuration);
