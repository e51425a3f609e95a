using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Gardatra.Updater.Common;

/// <summary>
/// CP-605: Some update steps write into directories protected by operating system permissions.
///
/// This manager probes writability before such an operation, offers the privileged retry,
/// and restarts the exact running executable elevated when the user confirms.
/// </summary>
public static class ElevationManager
{
    /// <summary>
    /// A marker argument placed FIRST in the elevated child's command line, so that it
    /// recognises itself as an already elevated child and does not ask again.
    /// </summary>
    public const string ElevatedArgument = "--elevated";

    /// <summary>
    /// CP-606: Marks the application as a LOCAL on-demand installer of the package.
    /// </summary>
    public const string OnDemandInstallArgument = "--on-demand-install";

    /// <summary>
    /// The dedicated exit code used when the elevation was required.
    /// </summary>
    public const int ExitCodeElevationRequired = -2;

    // The native user cancellation error returned by the elevation prompt - a normal user
    // decision, not an installation error per se.
    private const int ErrorCancelled = 1223;

    // Self-update internal arguments, which are not forwarded to the elevated child.
    private const string SelfUpdateReplaceArgument = "--self-update-replace=";
    private const string SelfUpdateCleanupArgument = "--self-update-cleanup=";
    private const string SelfUpdateProgressBaseArgument = "--self-update-progress-base=";

    /// <summary>
    /// CP-605: Tells if the process holds Administrator privileges right now. Non-Windows systems
    /// are covered by a `root` check only.
    /// </summary>
    public static bool IsRunningAsAdministrator()
    {
        if (!OperatingSystem.IsWindows())
            return string.Equals(Environment.UserName, "root", StringComparison.Ordinal);

        // Under UAC, an administrator account running unelevated reports false here, so elevation
        // can still be offered.
        using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// CP-605: Tells if THIS process is an elevated child spawned by <see cref="TryStartElevated"/>.
    /// An elevated child must not ask for admin privileges again (or its own restart would loop).
    /// </summary>
    public static bool IsElevatedChild()
    {
        // Skip(1) drops the executable path. The marker is recognised in any position, not only
        // first.
        return Environment.GetCommandLineArgs().Skip(1).Any(a => string.Equals(a, ElevatedArgument, StringComparison.Ordinal));
    }

    /// <summary>
    /// CP-606: Strips the internal arguments from the parsed arguments:
    /// `--elevated` (<see cref="ElevatedArgument"/>) and `--on-demand-install`
    /// (<see cref="OnDemandInstallArgument"/>), and tells whether the latter was present.
    /// </summary>
    public static void RemoveElevationArguments(ref string[] args, out bool onDemandInstall)
    {
        onDemandInstall = false;
        if (args == null)
            return;

        // Detected before the filtering, which removes it.
        onDemandInstall = args.Any(a => string.Equals(a, OnDemandInstallArgument, StringComparison.Ordinal));
        args = args
            .Where(a => !string.Equals(a, ElevatedArgument, StringComparison.Ordinal))
            .Where(a => !string.Equals(a, OnDemandInstallArgument, StringComparison.Ordinal))
            .ToArray();
    }

    /// <summary>
    /// CP-605: Tells if offering the elevation retry makes sense at all - an elevated child
    /// that still could not write must fail, never offer the same retry again (loop guard).
    /// </summary>
    public static bool CanOfferElevation()
        => !IsElevatedChild() && !IsRunningAsAdministrator();

    /// <summary>
    /// CP-605: Probes whether the file can be opened for writing in place, without keeping it open.
    /// A missing file is reported as such - the caller decides whether it matters.
    /// </summary>
    public static WriteAccessResult TestFileWriteAccess(string filePath)
    {
        // Blank input throws instead of being reported as a result.
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("A file path is required.", "filePath");

        try
        {
            if (!File.Exists(filePath))
                return WriteAccessResult.Missing;

            // Checked first: opening a read-only file for write would otherwise be reported as
            // AccessDenied.
            if ((File.GetAttributes(filePath) & FileAttributes.ReadOnly) != 0)
                return WriteAccessResult.ReadOnly;

            // FileMode.Open never creates or truncates. A sharing conflict surfaces as
            // IOException, which is reported as Locked.
            using (new FileStream(filePath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite)) { }

            return WriteAccessResult.Writable;
        }
        catch (UnauthorizedAccessException)
        {
            return WriteAccessResult.AccessDenied;
        }
        catch (IOException)
        {
            return WriteAccessResult.Locked;
        }
        catch (Exception)
        {
            // Any other failure, such as a malformed path, is reported as Missing.
            return WriteAccessResult.Missing;
        }
    }

    /// <summary>
    /// CP-605: Probes whether a new file can be created inside the directory - a disposable
    /// file is created with `FileOptions.DeleteOnClose`, so a successful probe leaves nothing behind.
    /// </summary>
    public static WriteAccessResult TestDirectoryWriteAccess(string directoryPath)
    {
        if (string.IsNullOrWhiteSpace(directoryPath))
            throw new ArgumentException("A directory path is required.", "directoryPath");

        // A directory the step would create is judged by the nearest ancestor that exists.
        string existing = FindExistingAncestor(directoryPath);
        if (existing == null)
            return WriteAccessResult.Missing;

        // CP: A GUID name never collides with a leftover file:
        string probePath = Path.Combine(existing, "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // CreateNew never opens an existing file. A one-byte buffer is enough because nothing
            // is written.
            using (new FileStream(probePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
            return WriteAccessResult.Writable;
        }
        catch (UnauthorizedAccessException)
        {
            return WriteAccessResult.AccessDenied;
        }
        catch (IOException)
        {
            return WriteAccessResult.Locked;
        }
        catch (Exception)
        {
            return WriteAccessResult.Missing;
        }
        finally
        {
            // CP: `DeleteOnClose` covers the normal case, this is the safety net only - best effort:
            try { if (File.Exists(probePath)) File.Delete(probePath); } catch (Exception) { }
        }
    }

    /// <summary>
    /// CP-605: Nearest existing ancestor of the path - the update step may create the
    /// directories it needs, so the probe has to start at the nearest existing one.
    /// </summary>
    private static string FindExistingAncestor(string directoryPath)
    {
        try
        {
            // May throw on a malformed path, "missing" is reported then:
            string directory = Path.GetFullPath(directoryPath);
            // For a root, GetDirectoryName returns null and the loop ends. The equality check
            // stops any parent that maps to itself.
            while (!string.IsNullOrEmpty(directory))
            {
                if (Directory.Exists(directory))
                    return directory;

                string parent = Path.GetDirectoryName(directory);
                if (string.Equals(parent, directory, StringComparison.OrdinalIgnoreCase))
                    return null;

                directory = parent;
            }
        }
        catch (Exception) { }

        return null;
    }

    /// <summary>
    /// CP-605: Collects the paths the probe denies access to - the target directory, the temp
    /// (cache) directory and every affected file with its directory. Directory probes are deduplicated
    /// (the affected files usually share one directory).
    /// </summary>
    public static List<string> FindPathsRequiringElevation(string targetDirectory, string tempDirectory, IEnumerable<string> affectedFiles)
    {
        List<string> deniedPaths = new List<string>();
        HashSet<string> probedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void ProbeDirectory(string directoryPath)
        {
            // Deduplicated by the raw string, case-insensitively.
            if (string.IsNullOrWhiteSpace(directoryPath) || !probedDirectories.Add(directoryPath))
                return;

            // Only AccessDenied counts. Locked, ReadOnly and Missing are not reported as needing
            // elevation.
            if (TestDirectoryWriteAccess(directoryPath) == WriteAccessResult.AccessDenied)
                deniedPaths.Add(directoryPath);
        }

        ProbeDirectory(targetDirectory);
        ProbeDirectory(tempDirectory);

        if (affectedFiles != null)
        {
            foreach (string file in affectedFiles)
            {
                if (string.IsNullOrWhiteSpace(file))
                    continue;

                // A path GetDirectoryName rejects skips its directory probe, but the file itself
                // is still probed.
                try { ProbeDirectory(Path.GetDirectoryName(file)); } catch (Exception) { }
                if (TestFileWriteAccess(file) == WriteAccessResult.AccessDenied)
                    deniedPaths.Add(file);
            }
        }

        // Sorted, so the reported list is stable. A file and its directory may both appear.
        deniedPaths.Sort(StringComparer.OrdinalIgnoreCase);
        return deniedPaths;
    }

    /// <summary>
    /// CP-605: Restarts the exact running executable elevated, forwarding the originally received
    /// arguments, and waits for it to exit. The exe path is taken from the running process itself
    /// (`MainModule.FileName`).
    ///
    /// Elevated child command line: `--elevated` is placed FIRST, then all originally received
    /// arguments EXCEPT the self-update internal arguments.
    /// </summary>
    /// <param name="toExecuteToStrip">
    /// CP-606: The `--execute` command string to be removed from the arguments of the elevated rerun.
    /// </param>
    /// <param name="onDemandInstall">
    /// CP-606: Put `--on-demand-install` right after the `--elevated` marker in the child command line.
    /// </param>
    /// <param name="subcommandToStrip">
    /// CP-606: The call's own command word, which would otherwise be processed TWICE by the elevated rerun.
    /// </param>
    public static bool TryStartElevated(Logger logger, string toExecuteToStrip, out int exitCode, bool onDemandInstall = false, string subcommandToStrip = null, bool keepAutoStartAndClose = false)
    {
        if (logger == null)
            throw new ArgumentNullException("logger");

        // Every false return leaves exitCode at -2.
        exitCode = ExitCodeElevationRequired;

        string exePath;
        try
        {
            using (Process current = Process.GetCurrentProcess())
                exePath = current.MainModule.FileName;
        }
        catch (Exception e)
        {
            logger.WriteError(LocalText.Update, "Policy=Elevate; Result=The path of the running updater could not be determined. " + e.Message);
            return false;
        }

        // Built before logging, so the logged arguments are exactly the ones passed to the child.
        string arguments = BuildElevatedArguments(toExecuteToStrip, onDemandInstall, subcommandToStrip, keepAutoStartAndClose);

        // Only a warning; the start is still attempted.
        if (!Environment.UserInteractive)
            logger.WriteWarning(LocalText.Update, "Policy=Elevate; Result=The session is not interactive, so the elevation prompt cannot be shown.");

        logger.WriteInfo(LocalText.Update, "Policy=Elevate; Process=" + exePath + "; Arguments=" + arguments);

        // CP: `Verb` only takes effect with `UseShellExecute=true` - the `runas` verb
        // triggers the native elevation prompt on Windows; other systems know no such verb.
        ProcessStartInfo startInfo = new ProcessStartInfo
        {
            FileName = exePath,
            Arguments = arguments,
            UseShellExecute = true,
            Verb = OperatingSystem.IsWindows() ? "runas" : string.Empty,
            WorkingDirectory = Environment.CurrentDirectory
        };

        try
        {
            using (Process child = Process.Start(startInfo))
            {
                // With shell execution, Start may return null when no new process is started.
                if (child == null)
                {
                    logger.WriteError(LocalText.Update, "Policy=Elevate; Result=The elevated updater could not be started.");
                    return false;
                }

                logger.WriteInfo(LocalText.Update, string.Format(LocalText.ElevationStarted, child.Id));

                // Blocks until the child exits. True means the child ran, whatever its exit code;
                // the caller inspects exitCode.
                child.WaitForExit();
                exitCode = child.ExitCode;
                logger.WriteInfo(LocalText.Update, "Policy=Elevate; Result=The elevated updater exited with code " + exitCode + ".");

                return true;
            }
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            // CP: Cancelled prompt, a normal user decision - logged and stopped:
            logger.WriteError(LocalText.Update, LocalText.ElevationCancelled);
            return false;
        }
        catch (Exception ex)
        {
            logger.WriteError(LocalText.Update, string.Format(LocalText.ElevationFailed, ex.Message));
            return false;
        }
    }

    /// <summary>
    /// CP-605: Forwards the originally received arguments, each quoted as a process argument.
    /// </summary>
    private static string BuildElevatedArguments(string toExecuteToStrip, bool onDemandInstall, string subcommandToStrip, bool keepAutoStartAndClose)
    {
        // The self-update arguments are matched by prefix because they carry "=value". The two
        // markers are removed here so that re-inserting them below never duplicates them.
        List<string> arguments = Environment.GetCommandLineArgs().Skip(1)
            .Where(a => !a.StartsWith(SelfUpdateReplaceArgument, StringComparison.Ordinal))
            .Where(a => !a.StartsWith(SelfUpdateCleanupArgument, StringComparison.Ordinal))
            .Where(a => !a.StartsWith(SelfUpdateProgressBaseArgument, StringComparison.Ordinal))
            .Where(a => !string.Equals(a, ElevatedArgument, StringComparison.Ordinal))
            .Where(a => !string.Equals(a, OnDemandInstallArgument, StringComparison.Ordinal))
            .ToList();

        // CP-606: The call's own command word must not head the rerun - it would be processed twice:
        if (!string.IsNullOrEmpty(subcommandToStrip))
        {
            // Only the first occurrence is removed. A later identical argument is kept.
            int index = arguments.FindIndex(a => string.Equals(a, subcommandToStrip, StringComparison.Ordinal));
            if (index >= 0)
                arguments.RemoveAt(index);
        }

        // Inserted at 0 before the marker, which also goes to 0, so the order becomes "--elevated
        // --on-demand-install ...".
        if (onDemandInstall)
            arguments.Insert(0, OnDemandInstallArgument);

        if (!string.IsNullOrEmpty(toExecuteToStrip))
        {
            // Removes every exact match, not only the first.
            arguments.RemoveAll(a => string.Equals(a, toExecuteToStrip, StringComparison.Ordinal));

            // CP: The auto-start/close flags are kept for the rerun when requested:
            if (keepAutoStartAndClose)
            {
                // Either the short or the long form counts as already present.
                if (!arguments.Any(a => a == "-s" || a == "--auto-start"))
                    arguments.Add("--auto-start");
                if (!arguments.Any(a => a == "-c" || a == "--auto-close"))
                    arguments.Add("--auto-close");
            }
        }

        // Inserted last, so it ends up first, where IsElevatedChild's callers expect it.
        arguments.Insert(0, ElevatedArgument);

        // Each argument is quoted on its own, then joined with single spaces.
        return string.Join(" ", arguments.Select(TextUtil.QuoteProcessArgument));
    }
}
