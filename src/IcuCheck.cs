using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Gardatra.Updater.Common
{
    public static class IcuCheck
    {
        // ICU versions shipped by recent Linux distributions, the upper bound leaves room for future versions
        private const int MinMajorVersion = 50;
        /// <summary>
        /// The range 50 to 255 is 206 majors. The first pass makes up to 412 probes over two
        /// prefixes, and the second up to 206 × 5 × 6 × 2 = 12360.
        /// </summary>
        private const int MaxMajorVersion = 255;

        // libicu soname version suffixes of released ICU versions, for example libicuuc.so.74.2
        private const int MinMinorVersion = 1;
        private const int MaxMinorVersion = 5;
        private const int MinSubVersion = 1;
        private const int MaxSubVersion = 5;

        /// <summary>
        /// "" gives libicuuc.so.74 and "suse" gives libicuuc.so.suse74.
        /// </summary>
        private static readonly string[] VersionPrefixes = new string[] { "", "suse" };

        private static readonly string[] MissingIcuMessage = new string[]
        {
            " cannot start: the ICU library (libicu) is not installed.",
            "Install it with the package manager of the system, for example:",
            "  Debian, Ubuntu:            sudo apt install libicu<version>",
            "                             (the version: apt-cache search --names-only '^libicu[0-9]+$')",
            "  RHEL, Rocky, Alma, Fedora: sudo dnf install libicu",
            "Without ICU it runs with the environment variable DOTNET_SYSTEM_GLOBALIZATION_INVARIANT=1,",
            "but then it cannot connect to SQL Server (SQL repository, database update).",
            "More: https://aka.ms/dotnet-missing-libicu"
        };

        // Verifies if the ICU library needed by the .net runtime can be loaded.
        //
        // If not, prints the instruction and returns false, so the caller can exit before the .net runtime
        // even throws its own error message.
        //
        // The runtime settings read at startup are also checked: if the ICU detection was disabled or another
        // ICU library location was set explicitly, then it's left to the runtime to load the library.
        public static bool EnsureAvailable()
        {
            // On other systems this returns true without any check.
            if (!OperatingSystem.IsLinux() || IsSetInRuntimeSettings() || IsIcuLoadable())
            {
                return true;
            }

            WriteMissingIcuMessage();

            return false;
        }
        private static bool IsSetInRuntimeSettings()
        {
            // For the local ICU and version override settings, only their presence counts, not
            // their value.
            return IsTrue(Environment.GetEnvironmentVariable("DOTNET_SYSTEM_GLOBALIZATION_INVARIANT")) ||
                AppContext.TryGetSwitch("System.Globalization.Invariant", out bool invariantMode) && invariantMode ||
                Environment.GetEnvironmentVariable("DOTNET_SYSTEM_GLOBALIZATION_APPLOCALICU") != null ||
                AppContext.GetData("System.Globalization.AppLocalIcu") != null ||
                Environment.GetEnvironmentVariable("DOTNET_ICU_VERSION_OVERRIDE") != null;
        }
        private static bool IsTrue(string value)
        {
            // Accepts "1" or "true" in any case; "0", "yes" and null count as false.
            return value == "1" || bool.TryParse(value, out bool b) && b;
        }
        private static bool IsIcuLoadable()
        {
            foreach (string prefix in VersionPrefixes)
            {
                // The major version alone as soname version, e.g. libicuuc.so.74
                for (int major = MinMajorVersion; major <= MaxMajorVersion; major++)
                {
                    if (CanLoad(prefix + ToDigits(major)))
                    {
                        return true;
                    }
                }
            }

            // Every major-only name under both prefixes is tried before any longer one.
            foreach (string prefix in VersionPrefixes)
            {
                // The longer version as soname version, e.g. libicuuc.so.74.2 or libicuuc.so.74.2.1
                for (int major = MinMajorVersion; major <= MaxMajorVersion; major++)
                {
                    for (int minor = MinMinorVersion; minor <= MaxMinorVersion; minor++)
                    {
                        string version = prefix + ToDigits(major) + "." + ToDigits(minor);

                        if (CanLoad(version))
                        {
                            return true;
                        }

                        for (int sub = MinSubVersion; sub <= MaxSubVersion; sub++)
                        {
                            if (CanLoad(version + "." + ToDigits(sub)))
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }
        // Both libicuuc and libicui18n of the same version must be loadable
        private static bool CanLoad(string version)
        {
            // libicuuc is loaded first and freed in the finally block whatever the outcome.
            if (!NativeLibrary.TryLoad("libicuuc.so." + version, out IntPtr icuUc))
            {
                return false;
            }

            try
            {
                if (!NativeLibrary.TryLoad("libicui18n.so." + version, out IntPtr icuI18n))
                {
                    return false;
                }

                // Both handles are freed, so the probe does not keep ICU loaded; the runtime loads
                // it itself.
                NativeLibrary.Free(icuI18n);

                return true;
            }
            finally
            {
                NativeLibrary.Free(icuUc);
            }
        }
        /// <summary>
        /// Builds the digits without int.ToString, which reads the current culture's number format.
        /// For example, 74 gives "74" and 0 gives "0".
        /// </summary>
        private static string ToDigits(int value)
        {
            string result = string.Empty;

            do
            {
                result = (char)('0' + value % 10) + result;
                value /= 10;
            } while (value > 0);

            return result;
        }
        // Written to the standard error via the file API. Console.Error uses the console encoding which might
        // not be able to encode the characters of the message.
        private static void WriteMissingIcuMessage()
        {
            // ProcessPath can be null, and then the fallback name is used. The first message line
            // starts with a space so it follows the name directly.
            string fileName = Path.GetFileName(Environment.ProcessPath) ?? "The updater";

            byte[] buffer = Encoding.UTF8.GetBytes(fileName + string.Join("\n", MissingIcuMessage) + "\n");

            try
            {
                using FileStream stream = new FileStream(new SafeFileHandle(2, false), FileAccess.Write, 0);

                stream.Write(buffer, 0, buffer.Length);
            }
            catch (Exception)
            {
            }
        }
    }
}
