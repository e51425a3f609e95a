/*
 * Builds a short display label for the updater from an assembly's informational version, target
 * framework and build-channel metadata, joining up to three parts with " | ". The assembly
 * overload gathers these values by reflection and hands them to the string overload, which does
 * all parsing. Current computes the label for the executing assembly once and caches it.
 */
namespace Gardatra.Updater.Common
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Versioning;

    public static class UpdaterVersion
    {
        /// <summary>
        /// Assembly metadata key carrying the build channel (for example "release", "alfa", or "beta").
        /// </summary>
        public const string BuildChannelMetadataKey = "BuildChannel";

        /// <summary>
        /// Channels whose label shows the build time of day as well as the date; matched
        /// case-insensitively.
        /// </summary>
        private static readonly string[] DetailedBuildTimeChannels = { "alfa", "beta" };
        private const string ReleaseChannel = "release";
        private const string Separator = " | ";
        private const string TimestampFormat = "yyMMddHHmm";
        private const string DisplayDateFormat = "yy-MM-dd";
        private const string DisplayTimestampFormat = "yy-MM-dd HH:mm";

        /// <summary>
        /// Lazy defers reflection until Current is first read; later reads reuse the same string.
        /// </summary>
        private static readonly Lazy<string> CurrentVersion = new(
            delegate
            {
                return Format(Assembly.GetExecutingAssembly());
            });

        public static string Current
        {
            get
            {
                return CurrentVersion.Value;
            }
        }

        public static string Format(string? informationalVersion, string? frameworkVersion, string? buildChannel)
        {
            var parts = new List<string>();

            string channel = (buildChannel ?? string.Empty).Trim();
            string version = (informationalVersion ?? string.Empty).Trim();
            string timestampSource = string.Empty;

            // Text after the first '+' is build metadata; "1.4.2-rc1+abc.2403151230" leaves
            // version "1.4.2-rc1" and timestampSource "abc.2403151230".
            int metadataIndex = version.IndexOf('+');
            if (metadataIndex >= 0)
            {
                timestampSource = version[(metadataIndex + 1)..];
                version = version[..metadataIndex];
            }

            // The prerelease suffix is dropped, so "1.4.2-rc1" becomes "1.4.2"; a non-release
            // channel is shown instead.
            int prereleaseIndex = version.IndexOf('-');
            if (prereleaseIndex >= 0)
            {
                version = version[..prereleaseIndex];
            }

            // An empty or release channel adds nothing; "beta" turns "1.4.2" into "1.4.2 beta", or
            // stands alone when the version is empty.
            if (channel.Length > 0 && !string.Equals(channel, ReleaseChannel, StringComparison.OrdinalIgnoreCase))
            {
                version = version.Length > 0 ? $"{version} {channel}" : channel;
            }

            if (version.Length > 0)
            {
                parts.Add(version);
            }

            // The build stamp is the last segment of the build metadata; it is shown as a date,
            // and the detailed build-time channels show the time of day as well.
            string stamp = timestampSource[(timestampSource.LastIndexOf('.') + 1)..];
            // With no '.', LastIndexOf gives -1, so the whole source is tried; "2403151230" parses
            // as 2024-03-15 12:30, while anything else, including empty, adds no date part.
            if (DateTime.TryParseExact(stamp, TimestampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime buildTime))
            {
                string displayFormat = IsDetailedBuildTimeChannel(channel) ? DisplayTimestampFormat : DisplayDateFormat;
                parts.Add(buildTime.ToString(displayFormat, CultureInfo.InvariantCulture));
            }

            if (!string.IsNullOrWhiteSpace(frameworkVersion))
            {
                parts.Add($".net {frameworkVersion.Trim()}");
            }

            // Skipped parts leave no stray separators; all three give "1.4.2 beta | 24-03-15 12:30
            // | .net 8.0".
            return string.Join(Separator, parts);
        }

        private static bool IsDetailedBuildTimeChannel(string channel)
        {
            return DetailedBuildTimeChannels.Any(
                detailedChannel => string.Equals(channel, detailedChannel, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Builds the display label from an assembly's informational version, target framework, and
        /// build channel metadata.
        /// </summary>
        public static string Format(Assembly assembly)
        {
            string? informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            string? targetFramework = assembly.GetCustomAttribute<TargetFrameworkAttribute>()?.FrameworkName;
            // FrameworkName parses a name such as ".NETCoreApp,Version=v8.0", whose Version prints
            // as "8.0".
            string? frameworkVersion = string.IsNullOrEmpty(targetFramework)
                ? null
                : new FrameworkName(targetFramework).Version.ToString();

            string? buildChannel = null;
            // If several entries carry the key, the last one enumerated wins.
            foreach (AssemblyMetadataAttribute metadata in assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
            {
                if (string.Equals(metadata.Key, BuildChannelMetadataKey, StringComparison.Ordinal))
                {
                    buildChannel = metadata.Value;
                }
            }

            return Format(informationalVersion, frameworkVersion, buildChannel);
        }
    }
}
