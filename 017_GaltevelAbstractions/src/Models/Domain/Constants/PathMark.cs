namespace Galtevel.Abstractions.Models.Domain.Constants;

/// <summary>How a path mark picks the paths below it: by depth or by a pattern.</summary>
public enum PathMatchMode
{
    Layer = 1,
    Regex = 2
}

/// <summary>Whether a mark applies to the matched paths only or to their subdirectories too.</summary>
public enum PathMarkApplyScope
{
    MatchedOnly = 1,
    MatchedAndSubdirectories = 2
}

/// <summary>Which entries a path filter keeps: files or directories.</summary>
public enum PathFilterFsType
{
    File = 1,
    Directory = 2
}
