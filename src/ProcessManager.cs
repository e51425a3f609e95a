/*
 * Finds running processes that use a set of monitored files and ends them so that those files can
 * be replaced. Callers fill FilesToMonitor, then call Query to refresh the stored ProcessesToWait
 * list, or Shutdown or Kill to end those processes and query again. The active path compares each
 * process's main module path, ignoring case, with the monitored paths. A Restart Manager path,
 * through rstrtmgr.dll, builds the same list and shuts processes down. Both lists are guarded by
 * locking on the list objects, reads work on copies, and a query throws if the updater's own
 * process is among the matches.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Gardatra.Updater.Common;

public class ProcessManager
{
    private const bool UseRestartManager = false;
    private const int ErrorSuccess = 0;
    /// <summary>
    /// Win32 ERROR_MORE_DATA, which RmGetList returns when the supplied array is too small.
    /// </summary>
    private const int ErrorMoreData = 234;
    /// <summary>
    /// A Guid in "N" format is exactly 32 hex characters; the buffers get one extra slot for the
    /// terminator.
    /// </summary>
    private const int SessionKeyLength = 32;
    private const uint ForceShutdown = 0x00000001;
    /// <summary>
    /// Bounded wait per killed process, so a kill pass can take up to this time multiplied by the
    /// number of processes.
    /// </summary>
    private const int KillExitWaitMilliseconds = 5000;

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint sessionHandle, int sessionFlags, StringBuilder sessionKey);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(uint sessionHandle, uint fileCount, string[]? fileNames, uint applicationCount, RestartManagerUniqueProcess[]? applications, uint serviceCount, string[]? serviceNames);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(uint sessionHandle, out uint processInfoNeeded, ref uint processInfoCount, [In][Out] RestartManagerProcessInfo[]? affectedApplications, ref uint rebootReasons);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmShutdown(uint sessionHandle, uint actionFlags, nint statusCallback);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint sessionHandle);

    /// <summary>
    /// Paths to watch; internal readers copy it under its own lock before iterating.
    /// </summary>
    private readonly List<string> mFilesToMonitor;
    /// <summary>
    /// Result of the latest successful query, replaced as a whole under its lock.
    /// </summary>
    private readonly List<ProcessSnapshot> mProcessesToWait;

    public List<string> FilesToMonitor => mFilesToMonitor;

    /// <summary>
    /// Each read returns a new copy, so two reads can differ if a query runs in between.
    /// </summary>
    public IReadOnlyList<ProcessSnapshot> ProcessesToWait => CloneProcessesToWait();

    public ProcessManager()
    {
        mFilesToMonitor = [];
        mProcessesToWait = [];
    }

    /// <summary>
    /// Returns the number of matching processes and replaces the stored list; it throws rather than
    /// storing anything when the updater itself matches.
    /// </summary>
    public int Query()
    {
        return QueryUsingProcessEnumeration();
    }

    /// <summary>
    /// Asks Restart Manager once per monitored file and merges the answers per process id,
    /// collecting every file each process holds.
    /// </summary>
    private int QueryUsingRestartManager()
    {
        var mapping = new Dictionary<int, ProcessSnapshotBuilder>();
        int selfProcessId;
        using (var process = Process.GetCurrentProcess())
        {
            selfProcessId = process.Id;
        }

        string[] filesToMonitor;
        lock (mFilesToMonitor)
        {
            filesToMonitor = mFilesToMonitor.ToArray();
        }

        if (filesToMonitor.Length > 0)
        {
            foreach (var filePath in filesToMonitor)
            {
                foreach (var application in QueryAffectedProcesses(filePath))
                {
                    var processId = application.Process.ProcessId;
                    if (processId == selfProcessId)
                    {
                        throw new InvalidOperationException($"The updater process ({selfProcessId}) is using an affected update file: {filePath}");
                    }

                    // Name fallback: application name, then service short name, then "Process
                    // {id}".
                    var applicationName = !string.IsNullOrWhiteSpace(application.ApplicationName) ? application.ApplicationName : application.ServiceShortName;
                    if (string.IsNullOrWhiteSpace(applicationName))
                    {
                        applicationName = $"Process {processId}";
                    }

                    // A process seen for an earlier file keeps its entry; only its path set grows
                    // and a blank name is filled.
                    if (!mapping.TryGetValue(processId, out var snapshot))
                    {
                        snapshot = new ProcessSnapshotBuilder(processId, applicationName);
                        mapping.Add(processId, snapshot);
                    }
                    else if (string.IsNullOrWhiteSpace(snapshot.ApplicationName) && !string.IsNullOrWhiteSpace(applicationName))
                    {
                        snapshot.ApplicationName = applicationName;
                    }

                    snapshot.AffectedPaths.Add(filePath);
                }
            }
        }

        // Sorting by id gives a stable order for callers and for comparing before and after lists.
        var processesToWait = mapping.Values
            .OrderBy(snapshot => snapshot.Id)
            .Select(snapshot => snapshot.ToSnapshot())
            .ToList();

        lock (mProcessesToWait)
        {
            mProcessesToWait.Clear();
            mProcessesToWait.AddRange(processesToWait);
        }

        return processesToWait.Count;
    }

    private int QueryUsingProcessEnumeration()
    {
        string[] filesToMonitor;
        lock (mFilesToMonitor)
        {
            filesToMonitor = mFilesToMonitor.ToArray();
        }

        // The set ignores case and collapses duplicate paths; an empty monitor list skips the
        // process scan entirely.
        var filePaths = new HashSet<string>(filesToMonitor, StringComparer.OrdinalIgnoreCase);
        var processesToWait = new List<ProcessSnapshot>();
        int selfProcessId;
        using (var process = Process.GetCurrentProcess())
        {
            selfProcessId = process.Id;
        }

        if (filePaths.Count > 0)
        {
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    string? filePath;
                    string processName;
                    try
                    {
                        // Reading MainModule can throw for protected or already exited processes;
                        // such processes are skipped and not reported.
                        filePath = process.MainModule?.FileName;
                        processName = process.ProcessName;
                    }
                    catch
                    {
                        continue;
                    }

                    // A process without a main module path yields null, which is not in the set,
                    // so it is skipped.
                    if (!filePaths.Contains(filePath!))
                    {
                        continue;
                    }

                    if (process.Id == selfProcessId)
                    {
                        // Thrown before the stored list is replaced, so ProcessesToWait keeps the
                        // result of the previous query.
                        throw new InvalidOperationException($"The updater process ({selfProcessId}) is using an affected update file: {filePath}");
                    }

                    // Each match records only its main module path, under the process name rather
                    // than a window or service name.
                    processesToWait.Add(new ProcessSnapshot(process.Id, processName, new[] { filePath! }));
                }
            }
        }

        processesToWait = processesToWait
            .OrderBy(process => process.Id)
            .ToList();

        lock (mProcessesToWait)
        {
            mProcessesToWait.Clear();
            mProcessesToWait.AddRange(processesToWait);
        }

        return processesToWait.Count;
    }

    /// <summary>
    /// Uses the usual two-step RmGetList pattern in a private session for one file.
    /// </summary>
    private static IReadOnlyList<RestartManagerProcessInfo> QueryAffectedProcesses(string fileToMonitor)
    {
        uint sessionHandle = 0;
        var sessionStarted = false;

        try
        {
            var sessionKey = new StringBuilder(Guid.NewGuid().ToString("N"), SessionKeyLength + 1);
            ThrowIfRestartManagerFailed(RmStartSession(out sessionHandle, 0, sessionKey), nameof(RmStartSession));
            sessionStarted = true;

            ThrowIfRestartManagerFailed(RmRegisterResources(sessionHandle, 1, new[] { fileToMonitor }, 0, null, 0, null), nameof(RmRegisterResources));

            uint processInfoNeeded = 0;
            uint processInfoCount = 0;
            uint rebootReasons = 0;

            // The first call passes no array, only to learn how many entries are needed; success
            // here means no process uses the file.
            var queryResult = RmGetList(sessionHandle, out processInfoNeeded, ref processInfoCount, null, ref rebootReasons);
            if (queryResult == ErrorSuccess)
            {
                return [];
            }

            if (queryResult != ErrorMoreData)
            {
                ThrowIfRestartManagerFailed(queryResult, nameof(RmGetList));
            }

            RestartManagerProcessInfo[] processInfo;
            // Repeats with the newly reported size while the list keeps growing between calls.
            do
            {
                processInfoCount = processInfoNeeded;
                processInfo = new RestartManagerProcessInfo[(int)processInfoCount];
                queryResult = RmGetList(sessionHandle, out processInfoNeeded, ref processInfoCount, processInfo, ref rebootReasons);
            } while (queryResult == ErrorMoreData);

            ThrowIfRestartManagerFailed(queryResult, nameof(RmGetList));
            // Only the entries actually filled in are returned.
            return processInfo.Take((int)processInfoCount).ToList();
        }
        finally
        {
            if (sessionStarted)
            {
                // A failure while ending the session throws from finally and replaces any
                // exception already in flight.
                ThrowIfRestartManagerFailed(RmEndSession(sessionHandle), nameof(RmEndSession));
            }
        }
    }

    private static void ThrowIfRestartManagerFailed(int errorCode, string operation)
    {
        if (errorCode != ErrorSuccess)
        {
            // The message joins the failing function's name with the system text for the error
            // code.
            throw new Win32Exception(errorCode, $"{operation} failed: {new Win32Exception(errorCode).Message}");
        }
    }

    /// <summary>
    /// Delegates to the process-enumeration kill.
    /// </summary>
    public ProcessShutdownResult Shutdown()
    {
        return KillUsingProcessEnumeration();
    }

    /// <summary>
    /// Restart Manager variant: query, forced shutdown in one session covering all monitored files,
    /// then a new query to see which processes remain.
    /// </summary>
    private ProcessShutdownResult ShutdownUsingRestartManager()
    {
        string[] filesToMonitor;
        lock (mFilesToMonitor)
        {
            filesToMonitor = mFilesToMonitor.ToArray();
        }

        if (filesToMonitor.Length == 0)
        {
            // With no files nothing is attempted, so the flag is false and both lists are empty.
            return new ProcessShutdownResult(false, null, [], []);
        }

        try
        {
            QueryUsingRestartManager();
        }
        catch (Exception ex)
        {
            // The stored list here is whatever the last successful query left, returned as both
            // before and after.
            return new ProcessShutdownResult(false, ex, ProcessesToWait, ProcessesToWait);
        }

        var processesToWait = ProcessesToWait;
        if (processesToWait.Count == 0)
        {
            return new ProcessShutdownResult(false, null, processesToWait, []);
        }

        uint sessionHandle = 0;
        var sessionStarted = false;
        Exception? killError = null;

        try
        {
            var sessionKey = new StringBuilder(Guid.NewGuid().ToString("N"), SessionKeyLength + 1);
            ThrowIfRestartManagerFailed(RmStartSession(out sessionHandle, 0, sessionKey), nameof(RmStartSession));
            sessionStarted = true;

            ThrowIfRestartManagerFailed(RmRegisterResources(sessionHandle, (uint)filesToMonitor.Length, filesToMonitor, 0, null, 0, null), nameof(RmRegisterResources));
            // ForceShutdown lets Restart Manager end applications even if they do not respond to
            // the shutdown request.
            ThrowIfRestartManagerFailed(RmShutdown(sessionHandle, ForceShutdown, nint.Zero), nameof(RmShutdown));
        }
        catch (Exception ex)
        {
            killError = ex;
        }
        finally
        {
            if (sessionStarted)
            {
                try
                {
                    ThrowIfRestartManagerFailed(RmEndSession(sessionHandle), nameof(RmEndSession));
                }
                catch (Exception ex)
                {
                    // Keeps the first error; later ones are dropped.
                    killError ??= ex;
                }
            }
        }

        IReadOnlyList<ProcessSnapshot> processesAfterWait;
        try
        {
            QueryUsingRestartManager();
            processesAfterWait = ProcessesToWait;
        }
        catch (Exception ex)
        {
            killError ??= ex;
            processesAfterWait = ProcessesToWait;
        }

        // true means termination was attempted; the error and the two lists tell the caller how it
        // went.
        return new ProcessShutdownResult(true, killError, processesToWait, processesAfterWait);
    }

    /// <summary>
    /// Terminates every process that the current query reports, then queries again to see which
    /// ones remain.
    /// </summary>
    private ProcessShutdownResult KillUsingProcessEnumeration()
    {
        try
        {
            QueryUsingProcessEnumeration();
        }
        catch (Exception ex)
        {
            // No kill is tried when the query fails, including when the updater itself matches.
            return new ProcessShutdownResult(false, ex, ProcessesToWait, ProcessesToWait);
        }

        var processesToWait = ProcessesToWait;
        if (processesToWait.Count == 0)
        {
            // Nothing to end, so it reports false with an empty after list.
            return new ProcessShutdownResult(false, null, processesToWait, []);
        }

        foreach (var process in processesToWait)
        {
            try
            {
                // The process is looked up again by id, and a lookup failure ends up in the catch
                // below.
                using var targetProcess = Process.GetProcessById(process.Id);
                // Kill ends the process at once without letting it close, but returns before it
                // has exited, so the exit is waited for (bounded) before the query below.
                targetProcess.Kill();
                targetProcess.WaitForExit(KillExitWaitMilliseconds);
            }
            catch
            {
                // The process may already have exited here, or it may be protected
                // by the operating system. The remaining process list will tell the caller.
            }
        }

        Exception? killError = null;
        IReadOnlyList<ProcessSnapshot> processesAfterWait;
        try
        {
            // A process that did not exit within the wait shows up again in this query.
            // If the query throws, the stored list still holds the pre-kill processes, and the
            // error is returned with true.
            QueryUsingProcessEnumeration();
            processesAfterWait = ProcessesToWait;
        }
        catch (Exception ex)
        {
            killError = ex;
            processesAfterWait = ProcessesToWait;
        }

        return new ProcessShutdownResult(true, killError, processesToWait, processesAfterWait);
    }

    /// <summary>
    /// Same as Shutdown.
    /// </summary>
    public ProcessShutdownResult Kill()
    {
        return Shutdown();
    }

    private IReadOnlyList<ProcessSnapshot> CloneProcessesToWait()
    {
        lock (mProcessesToWait)
        {
            return mProcessesToWait.ToList();
        }
    }

    /// <summary>
    /// Mutable accumulator used while merging Restart Manager entries; its path set ignores case.
    /// </summary>
    private sealed class ProcessSnapshotBuilder
    {
        public int Id { get; }

        public string ApplicationName { get; set; }

        public HashSet<string> AffectedPaths { get; }

        public ProcessSnapshotBuilder(int id, string applicationName)
        {
            Id = id;
            ApplicationName = applicationName;
            AffectedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        public ProcessSnapshot ToSnapshot()
        {
            // Paths are sorted ignoring case so each snapshot lists them in a fixed order.
            return new ProcessSnapshot(Id, ApplicationName, AffectedPaths.OrderBy(path => path, StringComparer.OrdinalIgnoreCase));
        }
    }

#pragma warning disable CA1712
    /// <summary>
    /// Values match the Restart Manager application type codes that RmGetList reports.
    /// </summary>
    private enum RestartManagerApplicationType
    {
        Unknown = 0,
        MainWindow = 1,
        OtherWindow = 2,
        Service = 3,
        Explorer = 4,
        Console = 5,
        Critical = 1000
    }
#pragma warning restore CA1712

    /// <summary>
    /// Sequential Unicode layout matching Restart Manager's process info struct; the names are
    /// inline buffers of 256 and 64 UTF-16 characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RestartManagerProcessInfo
    {
        public RestartManagerUniqueProcess Process;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string ApplicationName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string ServiceShortName;

        public RestartManagerApplicationType ApplicationType;
        public uint ApplicationStatus;
        public uint TerminalServicesSessionId;

        /// <summary>
        /// Marshalled as a 4-byte Win32 BOOL.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool Restartable;
    }

    /// <summary>
    /// Process id plus start time, which together identify one process instance.
    /// </summary>
    private struct RestartManagerUniqueProcess
    {
        public int ProcessId;
        public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
    }
}
