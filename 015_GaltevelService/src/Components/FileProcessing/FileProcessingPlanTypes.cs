namespace Galtevel.Service.Components.FileProcessing;

/// <summary>A step's output path that already exists, with the path the step wanted to write.</summary>
public sealed record FileProcessingPathConflict(string Path, string ExistingPath);

/// <summary>Volumes of a multi-part archive of which some parts are still missing.</summary>
public sealed record IncompleteArchiveGroup(string GroupToken, IReadOnlyList<string> PresentFiles, IReadOnlyList<string> MissingParts);
