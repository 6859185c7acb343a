/*
 * Fixed caps for archive format probing: per-candidate and per-plan timeouts, plus candidate,
 * output-size and password counts.
 */
namespace Galtevel.RenviRix.Business.Components.Compression;

public static class ArchiveFormatProbeLimits
{
    public static readonly TimeSpan PerCandidate = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan PerPlan = TimeSpan.FromSeconds(15);
    public const int MaximumCandidates = 4;
    /// <summary>
    /// 64 * 1024 = 65,536 bytes.
    /// </summary>
    public const int MaximumOutputBytes = 64 * 1024;
    public const int MaximumAuthorizedPasswords = 2;
}
