using System;

namespace Gardatra.Updater.Common;

/// <summary>
/// Chooses the self-update package for the .NET Framework that is actually
/// installed on this computer. The updater itself always runs, but new
/// framework-specific binaries can only be written once their framework is
/// present — exactly like other applications whose packages are selected per
/// installed framework.
/// </summary>
public static class SelfUpdatePackage
{
    /// <summary>
    /// The self-update package used with Microsoft .NET Framework 4.8.
    /// </summary>
    public const string NetFramework48 = "net4.8";

    /// <summary>
    /// The self-update package used with the regular .NET Framework below 4.8.
    /// </summary>
    public const string NetFramework472 = "net4.7.2";

    /// <summary>
    /// The minimum value of the HKLM\SOFTWARE\Microsoft\NET Framework
    /// Setup\NDP\v4\Full\Release registry value that denotes .NET Framework
    /// 4.8 (528040).
    /// </summary>
    public const int NetFramework48Release = 528040;

    /// <summary>
    /// The registry key that stores the installed .NET Framework 4.x version.
    /// </summary>
    private const string NetFrameworkSetupKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";

    /// <summary>
    /// Chooses the package identifier to use against the given installed
    /// framework release. Only one of the both framework-specific self-update
    /// packages is ever used. Any other package identifier, a missing release
    /// value, and the all-framework package (no framework prefix) are returned
    /// unchanged.
    /// </summary>
    /// <param name="packageId">The package identifier configured by the user
    /// (for example <c>net4.8_ui</c>).</param>
    /// <param name="installedRelease">The installed .NET Framework 4.x release,
    /// or <c>null</c> if unknown.</param>
    public static string? Select(string? packageId, int? installedRelease)
    {
        if (string.IsNullOrEmpty(packageId) || !installedRelease.HasValue)
            return packageId;

        // The framework prefix is the text before the first underscore. An identifier with no
        // underscore, or one starting with an underscore, is returned unchanged.
        var prefixEnd = packageId.IndexOf('_');
        if (prefixEnd <= 0)
            return packageId;

        var framework = packageId.Substring(0, prefixEnd);
        // The match is ordinal, so only these exact lowercase prefixes are swapped.
        if (!string.Equals(framework, NetFramework48, StringComparison.Ordinal) &&
            !string.Equals(framework, NetFramework472, StringComparison.Ordinal))
        {
            return packageId;
        }

        // Example: "net4.8_ui" with release 500000 gives "net4.7.2_ui", and "net4.7.2_ui" with
        // release 528040 or higher gives "net4.8_ui".
        var selectedFramework = installedRelease.Value >= NetFramework48Release
            ? NetFramework48
            : NetFramework472;
        // The substring from prefixEnd keeps the underscore and everything after it.
        return selectedFramework + packageId.Substring(prefixEnd);
    }

    /// <summary>
    /// Gets the installed .NET Framework 4.x release value. The release is not
    /// available in this build, so <c>null</c> is returned and the configured
    /// package identifier stays unchanged.
    /// </summary>
    public static int? GetInstalledNetFrameworkRelease()
    {
        return null;
    }
}
