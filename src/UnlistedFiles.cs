namespace Gardatra.Updater.Common
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Enumerates files present under a target directory that are absent from a proposed file list.
    /// </summary>
    /// <remarks>
    /// <para>Files managed by the updater are treated as listed:</para>
    /// <list type="bullet">
    ///   <item><description>
    ///     Updater files (<c>Gardatra.Updater.*</c>) in the root of the target directory.
    ///   </description></item>
    ///   <item><description>
    ///     <c>Archive-*</c> files in the root of the target directory.
    ///   </description></item>
    ///   <item><description>
    ///     Everything under the <c>SelfUpdate</c> subdirectory.
    ///   </description></item>
    /// </list>
    /// </remarks>
    public static class UnlistedFiles
    {
        /// <summary>
        /// Updater file name prefix; a root-level name starting with it is treated as listed.
        /// </summary>
        private const string UpdaterFilePrefix = "Gardatra.Updater.";

        /// <summary>
        /// Archive file name prefix; a root-level name starting with it is treated as listed.
        /// </summary>
        private const string ArchiveFilePrefix = "Archive-";

        /// <summary>
        /// Directory holding the updater's own upgrade binaries; its contents are treated as listed.
        /// </summary>
        private const string SelfUpdateDirectoryName = "SelfUpdate";

        /// <summary>
        /// Finds files under <paramref name="targetDirectory"/> that are absent from
        /// <paramref name="listedRelativePaths"/>, skipping updater-managed files.
        /// </summary>
        /// <param name="targetDirectory">
        /// Directory to enumerate; a missing directory yields no files.
        /// </param>
        /// <param name="listedRelativePaths">
        /// Relative paths of the listed files.
        /// </param>
        /// <param name="ignoreCase">
        /// <c>true</c> when paths are compared case-insensitively.
        /// </param>
        /// <returns>
        /// Full paths of unlisted files, sorted for a deterministic listing.
        /// </returns>
        public static List<string> Find(
            string targetDirectory,
            IEnumerable<string> listedRelativePaths,
            bool ignoreCase)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(targetDirectory) || !Directory.Exists(targetDirectory))
            {
                return result;
            }

            // Trailing separators are trimmed so root.Length + 1 skips exactly one separator when
            // each enumerated path is sliced.
            string root = Path.GetFullPath(targetDirectory).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);

            var listed = new HashSet<string>(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            foreach (string path in listedRelativePaths)
            {
                if (!string.IsNullOrWhiteSpace(path))
                {
                    // Normalized so listed entries compare in the same form as enumerated paths:
                    // "\bin\a.dll" becomes "bin/a.dll".
                    listed.Add(Normalize(path));
                }
            }

            foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                // For root "/opt/app", the file "/opt/app/bin/a.dll" gives "bin/a.dll".
                string relative = Normalize(file[(root.Length + 1)..]);
                if (listed.Contains(relative))
                {
                    continue;
                }

                if (IsUpdaterFile(relative, ignoreCase))
                {
                    continue;
                }

                // The full path is returned, not the relative one.
                result.Add(file);
            }

            // Ordinal sort regardless of ignoreCase, so the order does not depend on culture.
            result.Sort(StringComparer.Ordinal);
            return result;
        }

        /// <summary>
        /// Returns <c>true</c> for files the updater manages itself (updater files, archives, and the
        /// contents of the updater's <c>SelfUpdate</c> subdirectory), treating any of them as listed.
        /// </summary>
        private static bool IsUpdaterFile(string relativePath, bool ignoreCase)
        {
            StringComparison comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            // After normalization '/' is the only separator, so no slash means a root-level file.
            int slash = relativePath.IndexOf('/');
            if (slash < 0)
            {
                // Prefixes exempt only root-level files; "bin/Archive-1.zip" is still reported.
                return relativePath.StartsWith(UpdaterFilePrefix, comparison)
                    || relativePath.StartsWith(ArchiveFilePrefix, comparison);
            }

            // Only the first segment is compared, so files at any depth under SelfUpdate match,
            // but "bin/SelfUpdate/x" does not.
            return string.Equals(
                relativePath[..slash],
                SelfUpdateDirectoryName,
                comparison);
        }

        /// <summary>
        /// Only outer slashes are trimmed; inner repeated slashes and whitespace are kept.
        /// </summary>
        private static string Normalize(string relativePath)
        {
            return relativePath.Replace('\\', '/').Trim('/');
        }
    }
}
