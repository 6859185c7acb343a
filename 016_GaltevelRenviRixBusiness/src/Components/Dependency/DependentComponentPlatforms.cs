/*
 * Records which OS, CPU architecture and, on Linux, C library each external tool supports, and
 * decides whether the running machine is one of them. The Current properties query the runtime on
 * every access. IsAvailable and CanAutoInstall test each target of a list against those values
 * through Matches and MeetsMinimumVersion. The target lists are built once, when the class is
 * first used, as read-only wrappers over arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Galtevel.RenviRix.Business.Components.Dependency.Models;

namespace Galtevel.RenviRix.Business.Components.Dependency
{
    public static class DependentComponentPlatforms
    {
        /// <summary>
        /// Checked in order, and the strings must equal the Os values used in the lists, because
        /// Matches compares them exactly and case-sensitively; "unknown" appears in no list here,
        /// so such a host matches nothing.
        /// </summary>
        public static string CurrentOs => OperatingSystem.IsWindows() ? "windows"
            : OperatingSystem.IsMacOS() ? "macos"
            : OperatingSystem.IsLinux() ? "linux"
            : OperatingSystem.IsFreeBSD() ? "freebsd"
            : "unknown";

        /// <summary>
        /// The enum name in lower case, e.g. Architecture.Arm64 becomes "arm64" and X64 becomes
        /// "x64", matching the list spellings; this is the OS architecture, not the process
        /// architecture.
        /// </summary>
        public static string CurrentArchitecture => RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

        /// <summary>
        /// A runtime identifier such as "linux-musl-x64" gives "musl"; any other Linux identifier
        /// counts as "glibc"; every other OS yields null.
        /// </summary>
        public static string? CurrentRuntime => OperatingSystem.IsLinux()
            ? RuntimeInformation.RuntimeIdentifier.Contains("musl", System.StringComparison.OrdinalIgnoreCase)
                ? "musl"
                : "glibc"
            : null;

        /// <summary>
        /// Wraps the params array so the exposed lists cannot be added to or reordered by callers.
        /// </summary>
        private static IReadOnlyList<DependentComponentTarget> Targets(params DependentComponentTarget[] targets) =>
            System.Array.AsReadOnly(targets);

        /// <summary>
        /// A target with a null Runtime accepts any runtime; a target requiring "glibc" fails on
        /// musl and on every non-Linux host, where runtime is null.
        /// </summary>
        public static bool Matches(DependentComponentTarget target, string os, string architecture, string? runtime) =>
            target.Os == os && target.Architecture == architecture && (target.Runtime == null || target.Runtime == runtime);

        /// <summary>
        /// True when at least one target fits the host and its version floor; an empty list gives
        /// false, and CanAutoInstall is ignored here.
        /// </summary>
        public static bool IsAvailable(IReadOnlyList<DependentComponentTarget> targets) => targets.Any(target =>
            Matches(target, CurrentOs, CurrentArchitecture, CurrentRuntime) && MeetsMinimumVersion(target));

        /// <summary>
        /// Same test as IsAvailable plus the target's CanAutoInstall flag, so MegaCmd on Windows
        /// x64 counts as available but not installable automatically.
        /// </summary>
        public static bool CanAutoInstall(IReadOnlyList<DependentComponentTarget> targets) => targets.Any(target =>
            target.CanAutoInstall && Matches(target, CurrentOs, CurrentArchitecture, CurrentRuntime) && MeetsMinimumVersion(target));

        private static bool MeetsMinimumVersion(DependentComponentTarget target)
        {
            // No minimum means the platform match alone decides.
            if (target.MinimumVersion is null)
            {
                return true;
            }

            // Version.TryParse needs at least major and minor, so a value like "10" fails and the
            // target is treated as unusable rather than throwing.
            if (!System.Version.TryParse(target.MinimumVersion, out var minimumVersion))
            {
                return false;
            }

            // "12.0" parses with Build = -1; it is raised to 0 because the IsXVersionAtLeast
            // methods take a non-negative build.
            var build = System.Math.Max(minimumVersion.Build, 0);
            // The Windows and macOS checks also return false when the host is a different OS; on
            // Linux Environment.OSVersion reports the kernel version, so "3.2" means kernel 3.2 or
            // later, and an OS without a case here always fails.
            return target.Os switch
            {
                "windows" => OperatingSystem.IsWindowsVersionAtLeast(minimumVersion.Major, minimumVersion.Minor, build),
                "macos" => OperatingSystem.IsMacOSVersionAtLeast(minimumVersion.Major, minimumVersion.Minor, build),
                "linux" => System.Environment.OSVersion.Version >= minimumVersion,
                _ => false
            };
        }
        /// <summary>
        /// All six pairings of Windows, Linux and macOS with x64 and arm64, with no runtime or
        /// version condition.
        /// </summary>
        public static IReadOnlyList<DependentComponentTarget> Desktop64 { get; } = Targets(
            new DependentComponentTarget { Os = "windows", Architecture = "x64" },
            new DependentComponentTarget { Os = "windows", Architecture = "arm64" },
            new DependentComponentTarget { Os = "linux", Architecture = "x64" },
            new DependentComponentTarget { Os = "linux", Architecture = "arm64" },
            new DependentComponentTarget { Os = "macos", Architecture = "x64" },
            new DependentComponentTarget { Os = "macos", Architecture = "arm64" });

        /// <summary>
        /// Like Desktop64 except the Linux targets require glibc, so musl-based distributions are
        /// excluded.
        /// </summary>
        public static IReadOnlyList<DependentComponentTarget> CloudPython { get; } = Targets(
            new DependentComponentTarget { Os = "windows", Architecture = "x64" },
            new DependentComponentTarget { Os = "windows", Architecture = "arm64" },
            new DependentComponentTarget { Os = "linux", Architecture = "x64", Runtime = "glibc" },
            new DependentComponentTarget { Os = "linux", Architecture = "arm64", Runtime = "glibc" },
            new DependentComponentTarget { Os = "macos", Architecture = "x64" },
            new DependentComponentTarget { Os = "macos", Architecture = "arm64" });

        /// <summary>
        /// Every target carries a floor: Windows 10.0, Linux kernel 3.2, macOS 12.0.
        /// </summary>
        public static IReadOnlyList<DependentComponentTarget> Rclone { get; } = Targets(
            new DependentComponentTarget { Os = "windows", Architecture = "x64", MinimumVersion = "10.0" },
            new DependentComponentTarget { Os = "windows", Architecture = "arm64", MinimumVersion = "10.0" },
            new DependentComponentTarget { Os = "linux", Architecture = "x64", MinimumVersion = "3.2" },
            new DependentComponentTarget { Os = "linux", Architecture = "arm64", MinimumVersion = "3.2" },
            new DependentComponentTarget { Os = "macos", Architecture = "x64", MinimumVersion = "12.0" },
            new DependentComponentTarget { Os = "macos", Architecture = "arm64", MinimumVersion = "12.0" });

        /// <summary>
        /// Linux targets have no floor, so any Linux x64 or arm64 host qualifies.
        /// </summary>
        public static IReadOnlyList<DependentComponentTarget> PikPakCli { get; } = Targets(
            new DependentComponentTarget { Os = "windows", Architecture = "x64", MinimumVersion = "10.0" },
            new DependentComponentTarget { Os = "windows", Architecture = "arm64", MinimumVersion = "10.0" },
            new DependentComponentTarget { Os = "linux", Architecture = "x64" },
            new DependentComponentTarget { Os = "linux", Architecture = "arm64" },
            new DependentComponentTarget { Os = "macos", Architecture = "x64", MinimumVersion = "12.0" },
            new DependentComponentTarget { Os = "macos", Architecture = "arm64", MinimumVersion = "12.0" });

        /// <summary>
        /// Windows arm64 is absent, so IsAvailable returns false on that platform.
        /// </summary>
        public static IReadOnlyList<DependentComponentTarget> TeraBoxCli { get; } = Targets(
            new DependentComponentTarget { Os = "windows", Architecture = "x64", MinimumVersion = "10.0" },
            new DependentComponentTarget { Os = "linux", Architecture = "x64" },
            new DependentComponentTarget { Os = "linux", Architecture = "arm64" },
            new DependentComponentTarget { Os = "macos", Architecture = "x64", MinimumVersion = "12.0" },
            new DependentComponentTarget { Os = "macos", Architecture = "arm64", MinimumVersion = "12.0" });

        /// <summary>
        /// Only the glibc Linux targets can be installed automatically; Windows x64 and both macOS
        /// targets are reported available but with CanAutoInstall false.
        /// </summary>
        public static IReadOnlyList<DependentComponentTarget> MegaCmd { get; } = Targets(
            new DependentComponentTarget { Os = "linux", Architecture = "x64", Runtime = "glibc" },
            new DependentComponentTarget { Os = "linux", Architecture = "arm64", Runtime = "glibc" },
            new DependentComponentTarget { Os = "windows", Architecture = "x64", CanAutoInstall = false },
            new DependentComponentTarget { Os = "macos", Architecture = "x64", CanAutoInstall = false },
            new DependentComponentTarget { Os = "macos", Architecture = "arm64", CanAutoInstall = false });

        /// <summary>
        /// Same floors as Rclone except macOS, which needs 13.0.
        /// </summary>
        public static IReadOnlyList<DependentComponentTarget> BaiduPcsGo { get; } = Targets(
            new DependentComponentTarget { Os = "windows", Architecture = "x64", MinimumVersion = "10.0" },
            new DependentComponentTarget { Os = "windows", Architecture = "arm64", MinimumVersion = "10.0" },
            new DependentComponentTarget { Os = "linux", Architecture = "x64", MinimumVersion = "3.2" },
            new DependentComponentTarget { Os = "linux", Architecture = "arm64", MinimumVersion = "3.2" },
            new DependentComponentTarget { Os = "macos", Architecture = "x64", MinimumVersion = "13.0" },
            new DependentComponentTarget { Os = "macos", Architecture = "arm64", MinimumVersion = "13.0" });

        /// <summary>
        /// Includes 32-bit x86 and arm targets; four targets are marked as not automatically
        /// installable, among them Windows arm64 and macOS arm64.
        /// </summary>
        public static IReadOnlyList<DependentComponentTarget> FfMpeg { get; } = Targets(
            new DependentComponentTarget { Os = "windows", Architecture = "x64" },
            new DependentComponentTarget { Os = "windows", Architecture = "arm64", CanAutoInstall = false },
            new DependentComponentTarget { Os = "windows", Architecture = "x86", CanAutoInstall = false },
            new DependentComponentTarget { Os = "linux", Architecture = "x86" },
            new DependentComponentTarget { Os = "linux", Architecture = "x64" },
            new DependentComponentTarget { Os = "linux", Architecture = "arm64" },
            new DependentComponentTarget { Os = "linux", Architecture = "arm", CanAutoInstall = false },
            new DependentComponentTarget { Os = "macos", Architecture = "x64" },
            new DependentComponentTarget { Os = "macos", Architecture = "arm64", CanAutoInstall = false });

        /// <summary>
        /// Eight targets, none with a runtime, version or install restriction.
        /// </summary>
        public static IReadOnlyList<DependentComponentTarget> SevenZip { get; } = Targets(
            new DependentComponentTarget { Os = "windows", Architecture = "x86" },
            new DependentComponentTarget { Os = "windows", Architecture = "x64" },
            new DependentComponentTarget { Os = "windows", Architecture = "arm64" },
            new DependentComponentTarget { Os = "linux", Architecture = "x64" },
            new DependentComponentTarget { Os = "linux", Architecture = "arm64" },
            new DependentComponentTarget { Os = "linux", Architecture = "arm" },
            new DependentComponentTarget { Os = "macos", Architecture = "x64" },
            new DependentComponentTarget { Os = "macos", Architecture = "arm64" });

        /// <summary>
        /// Windows only, on x86 and x64; any other OS or architecture fails Matches.
        /// </summary>
        public static IReadOnlyList<DependentComponentTarget> LocaleEmulator { get; } = Targets(
            new DependentComponentTarget { Os = "windows", Architecture = "x86" },
            new DependentComponentTarget { Os = "windows", Architecture = "x64" });
    }
}
