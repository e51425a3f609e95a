using System;
using System.IO;
using System.Text;

namespace Gardatra.Updater.Common;

public static class PathUtil
{
    /// <summary>
    /// Expands environment variables (<c>%NAME%</c>) in <paramref name="path"/>.
    /// Same logic as <see cref="Environment.ExpandEnvironmentVariables"/>, but on
    /// Linux an unset <c>%TEMP%</c>/<c>%TMP%</c> expands to the directory part of
    /// <see cref="Path.GetTempPath"/> (ending with a single <c>/</c>). On Windows
    /// the BCL implementation is used unchanged.
    /// </summary>
    public static string ExpandPath(string path)
    {
        if (path == null)
            return null!;

        // A backslash separator identifies Windows.
        if (Path.DirectorySeparatorChar == '\\')
            return Environment.ExpandEnvironmentVariables(path);

        return ExpandUnixPath(path, Environment.GetEnvironmentVariable, Path.GetTempPath());
    }

    /// <summary>
    /// Expands <c>%NAME%</c> occurrences of <paramref name="path"/> with
    /// <paramref name="getVariable"/>. Unresolved references are left as-is.
    /// Backslashes are converted to forward slashes.
    /// </summary>
    internal static string ExpandUnixPath(string path, Func<string, string?> getVariable, string tempPath)
    {
        if (path == null)
            return null!;

        var builder = new StringBuilder(path.Length);
        var i = 0;
        while (i < path.Length)
        {
            var start = path.IndexOf('%', i);
            var end = start < 0 ? -1 : path.IndexOf('%', start + 1);
            if (end < 0)
            {
                builder.Append(path, i, path.Length - i);
                break;
            }

            builder.Append(path, i, start - i);
            var name = path.Substring(start + 1, end - start - 1);
            var value = GetUnixVariable(name, getVariable, tempPath);
            if (value == null)
            {
                builder.Append('%').Append(name);
                // The closing '%' of an unresolved name is kept and can open the next reference.
                // With A unset and B set, "%A%B%" gives "%A" followed by the value of B.
                i = end;
            }
            else
            {
                builder.Append(value);
                i = end + 1;
            }
        }

        // This runs after expansion, so backslashes inside variable values become forward slashes
        // too.
        return builder.Replace('\\', '/').ToString();
    }

    private static string? GetUnixVariable(string name, Func<string, string?> getVariable, string tempPath)
    {
        // "%%" has an empty name and is left unresolved.
        if (name.Length == 0)
            return null;

        var value = getVariable(name);
        if (string.IsNullOrEmpty(value) &&
            (string.Equals(name, "TEMP", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(name, "TMP", StringComparison.OrdinalIgnoreCase)))
        {
            // Trailing slashes are removed, so "/tmp/" becomes "/tmp" and "%TEMP%/x" gives
            // "/tmp/x". This also applies when TEMP is set but empty.
            return (tempPath ?? string.Empty).TrimEnd('/');
        }

        return value;
    }
}
