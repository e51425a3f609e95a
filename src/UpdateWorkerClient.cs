/*
 * Drives the client side of a file update: startup checks and stopping of IIS sites and Windows
 * services, per-file preparation and installation from downloaded zip files, archiving of replaced
 * files, and restoring everything at shutdown. OnStartup logs parameters, creates the archive
 * folder, checks elevation and stops sites and services; subclasses then call
 * PrepareAffectedFiles, PrepareContainers and FinalAffectedProcessCheck before handling each repo
 * file with PreProcessRepoFile and PostProcessRepoFile. Replaced files go to a timestamped archive
 * folder under the temp directory, which OnShutdown zips into the target directory while pruning
 * older zips. mTotalPercent, AffectedFiles, the process manager and the container state are shared
 * between these steps.
 */
namespace Gardatra.Updater.Common;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;

public abstract class UpdateWorkerClient : UpdateWorker
{
    /// <summary>
    /// Share of the overall progress bar given to updating product files; archiving covers the
    /// rest, so OnShutdown starts archive progress at 80 and PerformArchive spreads the remaining
    /// 20 over its deletions.
    /// </summary>
    public const float ProductUpdateProgressPercent = 80.0f;
    public const float ArchiveProgressPercent = 100.0f - ProductUpdateProgressPercent;   // Don't change this.

    #region Private Fields

    private readonly string mToExecute;                                  // File to execute after the update (optional).
    private readonly ProcessManager mProcessManager;                     // Processes to be killed to be able to update.
    private readonly WindowsServicesManager mWindowsServicesManager;     // Windows Services to be stopped to be able to update.
    private readonly IISSitesManager mIISSitesManager;                   // IIS sites to be stopped to be able to update.
    private readonly int mArchivesCount;                                 // Maximum number of archive zip files to keep in the target directory.
    private readonly string mArchiveDirectory;                           // Archive sub-directory in the temporary directory (e.g. 'Archive-20180819151500').
    private readonly string mArchiveDirectoryName;                       // Name of the archive sub-directory.
    private readonly string mArchiveLogFilePath;                         // Log file inside the archive: 'Gardatra.Updater.Archive.log'.
    private readonly Action<LogEntry> mArchiveLogEntryProcessor;         // Logger callback function to archive log entries.
    /// <summary>
    /// Set only by PrepareContainers, so that OnShutdown restarts containers only when Prepare
    /// succeeded.
    /// </summary>
    private bool mContainersPrepared;

    #endregion

    protected readonly int mThreadsCount;                                // The number of update threads.
    protected readonly string mChannel;                                  // The name of the product channel (e.g. UAT, LIVE) for targeted updates.
    protected float mTotalPercent;                                       // Overall progress of the update process in percents [0 .. 100].

    #region Protected Properties

    /// <summary>
    /// Full target paths of the files that will be updated or deleted, ordinally sorted; replaced
    /// by PrepareAffectedFiles and listed by ReportDryRun.
    /// </summary>
    protected List<string> AffectedFiles { get; private set; } = new List<string>();

    protected string ArchiveDirectory { get { return mArchiveDirectory; } }

    #endregion

    #region Public Properties

    public ProcessManager ProcessManager { get { return mProcessManager; } }

    /// <summary>
    /// Called with the process manager when processes hold affected files; returning false makes
    /// PrepareAffectedFiles stop the update.
    /// </summary>
    public Func<ProcessManager, bool> KillProcesses;

    public IContainerUpdate ContainerUpdate { get; set; }
    public string PackagesNotFoundMessage { get; private set; }

    public string Channel { get { return mChannel; } }

    public string Version { get; protected set; }

    #endregion

    #region Constructor

    public UpdateWorkerClient(
        Logger logger, string toExecute, bool forcedUpdate, int archivesCount, int threadsCount, string channel,
        List<string> packages, List<string> windowsServices, List<string> iisSites,
        string compareDirectory, string targetDirectory, string tempDirectory, string repoUrl, string selfUpdateRepoUrl)
        : base(logger, forcedUpdate, packages, compareDirectory, targetDirectory, tempDirectory, repoUrl, selfUpdateRepoUrl)
    {
        mToExecute = toExecute;

        mArchivesCount = archivesCount;
        // With zero or a negative count, the archive directory, its name, its log path and the log
        // callback all stay null, and the null checks in OnStartup and OnShutdown then skip
        // archiving.
        if (mArchivesCount > 0)
        {
            // The lambda reads mArchiveLogFilePath only when a log entry arrives, so it sees the
            // path assigned two lines below.
            mArchiveLogEntryProcessor = entry => Logger.SendToFile(entry, mArchiveLogFilePath);

            // The fixed-width timestamp makes archive names sort in time order, which
            // PerformArchive relies on when pruning old zips.
            mArchiveDirectoryName = $"Archive-{DateTime.Now:yyyyMMddHHmmss}";
            mArchiveDirectory = Path.Combine(TempDirectory, mArchiveDirectoryName);
            mArchiveLogFilePath = Path.Combine(mArchiveDirectory, "Gardatra.Updater.Archive.log");
        }

        mProcessManager = new ProcessManager();
        // A null list means no manager at all, and every later use of the manager is guarded by a
        // null check.
        mWindowsServicesManager = windowsServices == null ? null : new WindowsServicesManager(windowsServices, LocalText.WindowsServices, logger);
        mIISSitesManager = iisSites == null ? null : new IISSitesManager(iisSites, LocalText.IISSites, logger);
        mThreadsCount = threadsCount;
        mChannel = channel;

        mTotalPercent = 0.0f;
    }

    #endregion

    #region Protected Methods

    protected override bool OnStartup()
    {
        // Base startup must succeed first; none of the archive or service work starts otherwise.
        if (!base.OnStartup()) return false;

        if (LogParameters)
        {
            Logger.WriteInfo(LocalText.CaptionStartup, $"To execute: {mToExecute}");
            Logger.WriteInfo(LocalText.CaptionStartup, $"Archives count: {mArchivesCount}");
            Logger.WriteInfo(LocalText.CaptionStartup, $"Threads count: {mThreadsCount}");
            Logger.WriteInfo(LocalText.CaptionStartup, $"Channel: {mChannel}");

            if (mIISSitesManager != null)
            {
                for (int i = 0; i < mIISSitesManager.IISSites.Count; i++)
                {
                    string iisSite = mIISSitesManager.IISSites[i];
                    Logger.WriteInfo(LocalText.CaptionStartup, $"IISSite[{i}]: {iisSite}");
                }
            }
            if (mWindowsServicesManager != null)
            {
                for (int i = 0; i < mWindowsServicesManager.WindowsServices.Count; i++)
                {
                    string windowsService = mWindowsServicesManager.WindowsServices[i];
                    Logger.WriteInfo(LocalText.CaptionStartup, $"WindowsService[{i}]: {windowsService}");
                }
            }
        }

        if (mArchiveDirectory != null)
        {
            // The archive folder has to exist before the archive log callback is registered, as
            // that callback writes a file inside it.
            if (!CreateDirectoryIfNotExists(null, LocalText.CaptionStartup, mArchiveDirectory)) return false;
        }
        if (mArchiveLogEntryProcessor != null)
        {
            Logger.AddEntryProcessor(mArchiveLogEntryProcessor);
        }

        if (mIISSitesManager != null) mIISSitesManager.EnumerateIISSites();
        if (mWindowsServicesManager != null) mWindowsServicesManager.EnumerateWindowsServices();

        // Both checks run before their results are combined, so the errors for IIS and for
        // services are both logged even when the first one fails.
        var iisAccessOk = CheckIISAccess();
        var wsAccessOk = CheckWindowsServicesAccess();
        if (!iisAccessOk || !wsAccessOk)
        {
            return false;
        }

        // Sites and services are stopped only after both elevation checks pass; OnShutdown starts
        // them again.
        if (mIISSitesManager != null) mIISSitesManager.StopIISSites(); // Makes sense only if elevated to administrator with RunAs.
        if (mWindowsServicesManager != null) mWindowsServicesManager.StopWindowsServices(); // For at least one we need to ask for elevation.

        return true;
    }

    protected override void OnRun()
    {
    }

    protected bool PrepareAffectedFiles(List<RepoFile> repoFiles)
    {
        // Only the list itself is rejected; a null entry inside it is reported through the
        // per-file error path below.
        if (repoFiles == null) throw new ArgumentNullException(nameof(repoFiles));

        // The root gets a trailing separator so that the prefix test is on whole folders: for a
        // root of C:\App, a file in C:\App2 does not match C:\App\.
        string targetRoot = Path.GetFullPath(TargetDirectory);
        string targetRootPrefix = targetRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ||
            targetRoot.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal) ?
                targetRoot : targetRoot + Path.DirectorySeparatorChar;

        var filesToMonitor = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Any bad entry logs its message, stops the worker and returns false, so a single invalid
        // manifest entry aborts the whole update.
        foreach (RepoFile repoFile in repoFiles)
        {
            try
            {
                if (repoFile == null || string.IsNullOrWhiteSpace(repoFile.FileName))
                    throw new InvalidOperationException("The update manifest contains an empty file name.");

                string relativePath = Path.Combine(repoFile.TargetDir ?? string.Empty, repoFile.FileName);
                // A rooted TargetDir or FileName would make Path.Combine discard the target root,
                // so such paths are refused outright.
                if (Path.IsPathRooted(relativePath))
                    throw new InvalidOperationException($"The update target path must be relative: {relativePath}");

                // Resolving ".." before the prefix test catches escapes: with a root of C:\App,
                // "..\Other\x.dll" becomes C:\Other\x.dll, which lacks the prefix C:\App\ and is
                // refused.
                string targetPath = Path.GetFullPath(Path.Combine(targetRoot, relativePath));
                if (!targetPath.StartsWith(targetRootPrefix, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException($"The update target path is outside the target directory: {relativePath}");

                TestRepoFileResult testResult = TestRepoFile(targetPath, repoFile);
                // Only the update and delete results mark a file as changed; any other result leaves
                // it out of both the monitored set and AffectedFiles.
                if (testResult == TestRepoFileResult.UpdateForced || testResult == TestRepoFileResult.UpdateSizeMismatch ||
                    testResult == TestRepoFileResult.UpdateNewer || testResult == TestRepoFileResult.DeleteIfExists ||
                    testResult == TestRepoFileResult.UpdateNotExists)
                {
                    filesToMonitor.Add(targetPath);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteError(LocalText.Update, ex.Message, Logger.MakeTotalPercentProperty(mTotalPercent));
                Stop();
                return false;
            }
        }

        // Locking the list while it is cleared and refilled means code that locks the same list
        // never sees it half filled.
        lock (mProcessManager.FilesToMonitor)
        {
            mProcessManager.FilesToMonitor.Clear();
            mProcessManager.FilesToMonitor.AddRange(filesToMonitor);
        }
        // The ordinal sort gives ReportDryRun a stable order, independent of the hash set's order.
        AffectedFiles = filesToMonitor
            .OrderBy(f => f, StringComparer.Ordinal).ToList();

        // False here means there is nothing to change; in a dry run the affected list is already
        // filled, so returning true skips write checks and process handling.
        if (filesToMonitor.Count == 0) return false;
        if (DryRun) return true;    // Nothing else to do if we are just performing a dry run.

        // Write access is checked for the changing files only, before any process is asked to
        // close.
        if (!CheckWriteAccess(filesToMonitor)) return false;

        int count;
        try
        {
            count = mProcessManager.Query();
        }
        catch (Exception x)
        {
            this.Logger.WriteError(LocalText.Update, x.ToString(), Logger.MakeTotalPercentProperty(mTotalPercent));
            this.Stop();
            return false;
        }

        // KillProcesses is asked only when Query finds processes; with no callback set, found
        // processes do not block this step.
        if (count > 0 && KillProcesses != null && !KillProcesses(mProcessManager))
        {
            Stop();
            return false;
        }

        // The stop signal can be raised while KillProcesses runs, so it is tested again before
        // reporting success.
        if (StopSignal) return false;
        return true;
    }

    private bool CheckIISAccess()
    {
        // Returns true when there are no sites to manage or no elevation is needed; otherwise the
        // IIS configuration path is recorded as denied and false is returned.
        if (mIISSitesManager == null || !mIISSitesManager.ElevationRequired) return true;

        string configPath = IISSitesManager.FindConfigPath();
        this.RecordAccessDenied(configPath, null, "PreFlight");
        this.Logger.WriteDebug(
            LocalText.Update,
            "Policy=Elevate; Phase=PreFlight; Reason=IISSites; DeniedPath=" + configPath,
            Logger.MakeTotalPercentProperty(mTotalPercent));

        this.Logger.WriteError(
            LocalText.Update,
            LocalText.IISElevationRequired + Environment.NewLine + LocalText.ElevationRequiredPaths + Environment.NewLine + configPath,
            Logger.MakeTotalPercentProperty(mTotalPercent),
            Logger.MakeHelpTopicProperty("elevation-required"));
        return false;
    }

    private bool CheckWindowsServicesAccess()
    {
        // Every service that needs elevation is recorded and logged on its own, then a single
        // error lists all of them; any such service makes the check fail.
        if (mWindowsServicesManager == null || !mWindowsServicesManager.ElevationRequired) return true;

        var paths = new List<string>();
        foreach (var service in mWindowsServicesManager.ElevationRequiredServices)
        {
            string path = "Service: " + service;
            paths.Add(path);
            this.RecordAccessDenied(path, null, "PreFlight");
            this.Logger.WriteDebug(
                LocalText.Update,
                "Policy=Elevate; Phase=PreFlight; Reason=WindowsServices; DeniedPath=" + path,
                Logger.MakeTotalPercentProperty(mTotalPercent));
        }

        this.Logger.WriteError(
            LocalText.Update,
            LocalText.WindowsServicesElevationRequired + Environment.NewLine + LocalText.ElevationRequiredPaths + Environment.NewLine + string.Join(Environment.NewLine, paths),
            Logger.MakeTotalPercentProperty(mTotalPercent),
            Logger.MakeHelpTopicProperty("elevation-required"));
        return false;
    }

    /// <summary>
    /// A failing check is logged as a warning and returns true, so only paths actually reported as
    /// denied can block the update.
    /// </summary>
    private bool CheckWriteAccess(IEnumerable<string> affectedFiles)
    {
        List<string> deniedPaths;
        try
        {
            deniedPaths = ElevationManager.FindPathsRequiringElevation(TargetDirectory, TempDirectory, affectedFiles);
        }
        catch (Exception ex)
        {
            this.Logger.WriteWarning(LocalText.Update, "Policy=Elevate; Phase=PreFlight; Result=The write access check failed. " + ex.Message, Logger.MakeTotalPercentProperty(mTotalPercent));
            return true;
        }
        // On denial, each path is recorded and logged at debug level, then one error with the full
        // list is written and false returned.
        if (deniedPaths.Count == 0) return true;

        foreach (string deniedPath in deniedPaths)
        {
            this.RecordAccessDenied(deniedPath, null, "PreFlight");
            this.Logger.WriteDebug(LocalText.Update, "Policy=Elevate; Phase=PreFlight; DeniedPath=" + deniedPath, Logger.MakeTotalPercentProperty(mTotalPercent));
        }

        this.Logger.WriteError(
            LocalText.Update,
            LocalText.ElevationRequired + Environment.NewLine + LocalText.ElevationRequiredPaths + Environment.NewLine + string.Join(Environment.NewLine, deniedPaths),
            Logger.MakeTotalPercentProperty(mTotalPercent),
            Logger.MakeHelpTopicProperty("elevation-required"));
        return false;
    }

    protected void ReportPackagesNotFound(string messageFormat, string scope, List<string> packagesNotFound)
    {
        // messageFormat receives the scope as {0} and the comma-joined package names as {1}.
        if (packagesNotFound == null || packagesNotFound.Count == 0) return;
        string message = string.Format(messageFormat, scope, string.Join(", ", packagesNotFound));
        // A self-update worker logs missing packages at debug level only, leaving
        // PackagesNotFoundMessage unset and the error count unchanged.
        if (IsSelfUpdateWorker)
        {
            Logger.WriteDebug(LocalText.CaptionSelfUpdate, message, Logger.MakeTotalPercentProperty(mTotalPercent));
            return;
        }

        PackagesNotFoundMessage = message;
        Logger.WriteError(
            LocalText.UpdateSearching,
            message,
            Logger.MakeTotalPercentProperty(mTotalPercent),
            Logger.MakeHelpTopicProperty("packages-not-found"));
    }

    /// <summary>
    /// Last process check before files are written: any process found by Query blocks the update,
    /// and both that case and a failing query stop the worker and return false.
    /// </summary>
    protected bool FinalAffectedProcessCheck()
    {
        if (StopSignal) return false;

        try
        {
            if (mProcessManager.Query() == 0) return true;

            ProcessPolicyLogger.LogProcesses(Logger, "FinalCheck", mProcessManager.ProcessesToWait, LogLevel.Error);
            Logger.WriteError(
                LocalText.Update,
                "The update was blocked because a process started after the process policy was resolved.",
                Logger.MakeTotalPercentProperty(mTotalPercent),
                Logger.MakeHelpTopicProperty("processes-running"));
        }
        catch (Exception ex)
        {
            Logger.WriteError(LocalText.Update, ex.ToString(), Logger.MakeTotalPercentProperty(mTotalPercent));
        }

        Stop();
        return false;
    }

    protected List<string> FindUnlistedFiles(List<RepoFile> repoFiles)
    {
        // With removal disabled, an empty list comes back, so callers can pass the result on
        // without a null check.
        if (!RemoveUnlistedFiles)
            return new List<string>();

        // Build set of installer-relative paths (targetDir/fileName, forward slashes).
        IEnumerable<string> allowedRelativePaths = repoFiles.Select(f =>
            string.IsNullOrEmpty(f.TargetDir) ? f.FileName : f.TargetDir + "/" + f.FileName);

        // The last argument is true where the platform separator is a backslash.
        List<string> unlisted = UnlistedFiles.Find(TargetDirectory, allowedRelativePaths, Path.DirectorySeparatorChar == '\\');
        if (unlisted.Count > 0)
        {
            Logger.WriteInfo(LocalText.Update, string.Format(LocalText.UnlistedFilesFound, unlisted.Count), Logger.MakeTotalPercentProperty(mTotalPercent));
        }

        return unlisted;
    }

    /// <summary>
    /// Keeps going after a failed delete so every file is tried; the result is false if any single
    /// delete failed.
    /// </summary>
    protected bool DeleteUnlistedFiles(List<string> files)
    {
        bool allOk = true;
        foreach (string filePath in files)
        {
            try
            {
                File.Delete(filePath);
                Logger.WriteInfo(LocalText.Update, string.Format(LocalText.UnlistedFileRemoved, filePath), Logger.MakeTotalPercentProperty(mTotalPercent));
            }
            catch (Exception ex)
            {
                Logger.WriteError(LocalText.Update, string.Format(LocalText.UnlistedFileRemoveError, filePath, ex.Message), Logger.MakeTotalPercentProperty(mTotalPercent));
                allOk = false;
            }
        }

        return allOk;
    }

    protected bool PrepareContainers(List<RepoFile> repoFiles, bool programFilesChange)
    {
        if (ContainerUpdate == null)
            return true;

        // The result is kept because OnShutdown restarts containers only after a successful
        // Prepare.
        mContainersPrepared = ContainerUpdate.Prepare(repoFiles, programFilesChange, ForcedUpdate, DryRun);
        if (!mContainersPrepared)
            return false;

        // A dry run never stops containers, and containers that need no stop are left running.
        if (DryRun || !ContainerUpdate.StopNeeded)
            return true;

        return ContainerUpdate.Stop();
    }

    /// <summary>
    /// unlistedFiles must not be null; FindUnlistedFiles returns an empty list rather than null.
    /// </summary>
    protected void ReportDryRun(List<string> unlistedFiles)
    {
        foreach (string affectedFile in AffectedFiles)
        {
            Logger.WriteInfo(LocalText.Update, string.Format(LocalText.DryRunFileToUpdate, affectedFile));
        }

        foreach (string unlistedFile in unlistedFiles)
        {
            Logger.WriteInfo(LocalText.Update, string.Format(LocalText.DryRunFileToRemove, unlistedFile));
        }

        if (AffectedFiles.Count == 0 && unlistedFiles.Count == 0)
        {
            Logger.WriteInfo(LocalText.Update, LocalText.DryRunNoFileChange);
        }
    }

    /// <summary>
    /// Containers, services and sites are restarted before archiving, so they come back even when
    /// archiving is slow or fails.
    /// </summary>
    protected override void OnShutdown()
    {
        Logger.WriteInfo(LocalText.CaptionShutdown, null, null);

        // We should try to start the Services even after a failed update.
        if (ContainerUpdate != null && mContainersPrepared && !DryRun)
            ContainerUpdate.Start();
        if (mWindowsServicesManager != null) mWindowsServicesManager.StartWindowsServices();
        if (mIISSitesManager != null) mIISSitesManager.StartIISSites();

        // Archive progress starts at the product share, 80, and PerformArchive carries it to 100.
        PerformArchive((int)ProductUpdateProgressPercent, LocalText.CaptionShutdown);

        if (mArchiveLogEntryProcessor != null)
        {
            // The archive log callback is removed only after archiving, so archive messages still
            // pass through it.
            Logger.RemoveEntryProcessor(mArchiveLogEntryProcessor);
        }

        base.OnShutdown();
    }

    protected IDisposable BeginRepoFileScope(RepoFile repoFile, int repoFilesCount)
    {
        // One is added to Index, so an Index of 0 is reported as position 1 of repoFilesCount.
        return Logger.BeginScope(Logger.MakeFilePositionProperties(repoFile.Index + 1, repoFilesCount));
    }

    protected bool PreProcessRepoFile(
        int? totalPercent, RepoFile repoFile,
        out string caption, out TestRepoFileResult testResult,
        out string fileDirectory, out string filePath,
        out string zipFilePath, out bool skipRepoFile)
    {
        // Every out value is set before the first return so the early exits below can leave
        // without assigning them.
        caption = null;
        testResult = TestRepoFileResult.Skip;
        fileDirectory = null;
        filePath = null;
        zipFilePath = null;
        skipRepoFile = false;

        if (StopSignal) return false;

        caption = (string.IsNullOrWhiteSpace(repoFile.TargetDir)) ? repoFile.FileName : repoFile.TargetDir + "\\" + repoFile.FileName;

        // The file is tested against its copy in CompareDirectory, while the download and install
        // paths point into TargetDirectory and TempDirectory.
        string compareDirectory = Path.Combine(CompareDirectory, repoFile.TargetDir);
        fileDirectory = Path.Combine(TargetDirectory, repoFile.TargetDir);
        if (!CreateDirectoryIfNotExists(totalPercent, caption, fileDirectory /* does not include the repoFile.FileName */)) return false;

        string tempRepoFileDirectory = Path.Combine(TempDirectory, repoFile.TargetDir);
        if (!CreateDirectoryIfNotExists(totalPercent, caption, tempRepoFileDirectory)) return false;

        string compareFilePath = Path.Combine(compareDirectory, repoFile.FileName);
        filePath = Path.Combine(fileDirectory, repoFile.FileName);
        // The downloaded zip sits in the temp directory under the same sub-folder, with ".zip"
        // appended to the file name.
        zipFilePath = Path.Combine(tempRepoFileDirectory, repoFile.FileName + ".zip");

        testResult = TestRepoFile(compareFilePath, repoFile);
        // True from ProcessTestResult means the file needs no work, so skipRepoFile is set while
        // the method still returns true; false is returned only for a stop or a failed directory
        // creation.
        if (ProcessTestResult(totalPercent, caption, testResult))
        {
            skipRepoFile = true;
        }
        else
        {
            Logger.WriteDebug(caption, LocalText.FileDownload, Logger.MakeTotalPercentProperty(totalPercent));
        }

        return true;
    }

    /// <summary>
    /// Checks whether a file already exists at the comparison location; when CompareDirectory
    /// differs, the path under TargetDirectory is moved there first, so with target C:\App and
    /// compare C:\Old, C:\App\bin\a.dll is checked as C:\Old\bin\a.dll.
    /// </summary>
    private bool IsNewInstall(string filePath)
    {
        string targetPath = filePath;

        if (!string.Equals(CompareDirectory, TargetDirectory, StringComparison.OrdinalIgnoreCase) &&
            filePath.StartsWith(TargetDirectory, StringComparison.OrdinalIgnoreCase))
        {
            string relativePath = filePath.Substring(TargetDirectory.Length)
                                    .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            targetPath = Path.Combine(CompareDirectory, relativePath);
        }

        return !File.Exists(targetPath);
    }

    private bool PerformPostProcessRepoFile(
        int? totalPercent, string caption, TestRepoFileResult testResult,
        string filePath, string fileDirectory, string zipFilePath)
    {
        if (StopSignal) return false;

        // Evaluated before the existing file is archived or deleted; if compare and target are the
        // same folder, testing afterwards would report every file as new.
        bool isNewInstall = IsNewInstall(filePath);

        // With archiving off, the old file is deleted; otherwise it is moved into the archive
        // folder so it can be zipped at shutdown.
        if (mArchivesCount == 0)
        {
            if (!DeleteFileIfExists(totalPercent, caption, TargetDirectory, filePath, LogLevel.Error)) return false;
        }
        else if (!ArchiveFileIfExists(totalPercent, caption, TargetDirectory, filePath, ArchiveDirectory))
        {
            return false;
        }

        // For a delete result, removing or archiving the old file is all there is to do, and
        // UpdateCount is not raised.
        if (testResult == TestRepoFileResult.DeleteIfExists) return true;

        // The zip is extracted into the file's target folder and removed; UpdateCount is raised
        // only after both succeed.
        if (!ExtractFile(totalPercent, caption, zipFilePath, fileDirectory)) return false;
        if (!DeleteFileIfExists(totalPercent, caption, zipFilePath, LogLevel.Error)) return false;

        UpdateCount++;
        Logger.WriteInfo(caption, isNewInstall ? LocalText.FileInstalled : LocalText.FileUpdated,
            Logger.MakeKindPropertyTaskItem(), Logger.MakeTotalPercentProperty(totalPercent));

        return true;
    }

    protected bool PostProcessRepoFile(
        int? totalPercent, string caption, TestRepoFileResult testResult,
        string filePath, string fileDirectory, string zipFilePath)
    {
        if (StopSignal) return false;

        // On failure the worker stops, then processes are queried again to find any that opened
        // the failed file after FinalAffectedProcessCheck.
        if (PerformPostProcessRepoFile(totalPercent, caption, testResult, filePath, fileDirectory, zipFilePath))
            return true;

        Stop();

        try
        {
            string failedPath = Path.GetFullPath(filePath);
            mProcessManager.Query();
            // Only processes whose affected paths equal the failed file's full path, ignoring
            // case, are reported as a race.
            var laterProcesses = mProcessManager.ProcessesToWait.Where(process =>
                process.AffectedPaths.Any(path => path.Equals(failedPath, StringComparison.OrdinalIgnoreCase))).ToList();
            if (laterProcesses.Count > 0)
            {
                Logger.WriteError(
                    caption,
                    "The target file became locked after the final process check: " + failedPath,
                    Logger.MakeTotalPercentProperty(totalPercent),
                    Logger.MakeHelpTopicProperty("processes-running"));
                ProcessPolicyLogger.LogProcesses(Logger, "RaceAfterFinalCheck", laterProcesses, LogLevel.Error);
            }
        }
        catch (Exception inspectionException)
        {
            Logger.WriteError(
                caption,
                $"Failed to inspect the target path after an update failure: {filePath}{Environment.NewLine}{inspectionException}",
                Logger.MakeTotalPercentProperty(totalPercent));
        }

        return false;
    }

    protected void PerformArchive(int? totalPercent, string caption)
    {
        if (mArchivesCount < 1) return;

        string[] files = Directory.GetFiles(mArchiveDirectory, "*.*", SearchOption.AllDirectories);
        // Nothing is zipped when the archive is empty, or when no file was updated and the archive
        // log is the only file present.
        if (files.Length < 1 ||
            (UpdateCount < 1 && files.All(filePath => filePath.Equals(mArchiveLogFilePath, StringComparison.OrdinalIgnoreCase))))
        {
            // Nothing to save.
            return;
        }

        string zipFileName = mArchiveDirectoryName + ".zip";
        int startTotalPercent = totalPercent ?? 0;
        Logger.WriteDebug(caption, string.Format(LocalText.ArchiveInProgress, zipFileName), Logger.MakeTotalPercentProperty(totalPercent));

        // The zip is written into the target directory, next to older archive zips of the same
        // naming pattern.
        string zipFilePath = Path.Combine(TargetDirectory, zipFileName);
        try
        {
            ZipFile.CreateFromDirectory(mArchiveDirectory, zipFilePath);
        }
        catch (Exception x)
        {
            Logger.WriteWarning(caption, string.Format(LocalText.CreateArchiveError, mArchiveDirectory, x.Message), Logger.MakeTotalPercentProperty(totalPercent));
            return;
        }

        string[] archiveFiles = Directory.GetFiles(TargetDirectory, "Archive-*");
        Array.Sort(archiveFiles); // We don't have the archive creation date here so the directory name is used.
        // Example: with progress starting at 80, five archive zips and a limit of 3, two are
        // deleted; the step is 20 / 3 = 6.67, so progress reads 86, 93, then 100.
        int archivesToDelete = Math.Max(0, archiveFiles.Length - mArchivesCount);
        float deltaPercent = (100.0f - startTotalPercent) / (archivesToDelete + 1);
        float percent = startTotalPercent + deltaPercent;
        Logger.WriteInfo(null, null, Logger.MakeTotalPercentProperty((int)percent));

        for (int i = 0; i < archivesToDelete; i++)
        {
            // The oldest zips come first after sorting; the first failed delete ends the pruning
            // and leaves the rest.
            if (!DeleteFileIfExists((int)percent, caption, archiveFiles[i], LogLevel.Warning)) break;
            percent += deltaPercent;
            Logger.WriteInfo(null, null, Logger.MakeTotalPercentProperty((int)percent));
        }
    }

    public bool PerformExecute()
    {
        // Nothing is launched if any error was logged during the run.
        if (Logger.ErrorCount > 0) return false;

        // An empty path means there is nothing to launch, which still counts as success.
        if (!String.IsNullOrEmpty(mToExecute))
        {
            if (!File.Exists(mToExecute))
            {
                Logger.WriteError(LocalText.Failed, $"Executable does not exist: '{mToExecute}'.");
                return false;
            }

            Process.Start(mToExecute);
        }

        return true;
    }

    protected override void PerformTelemetry()
    {
        var startInfoTelemetry = new ProcessStartInfo
        {
            FileName = "dotnet",
            Arguments = "--list-runtimes",
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        try
        {
            using (var processTelemetry = new Process { StartInfo = startInfoTelemetry })
            {
                processTelemetry.Start();
                // The redirected output is read to its end before waiting, so the child cannot
                // block on a full output pipe; the text itself is discarded.
                _ = processTelemetry.StandardOutput.ReadToEnd();
                processTelemetry.WaitForExit();
            }
        }
        catch (Exception ex)
        {
            // A missing or failing dotnet command only writes a debug entry and never affects the
            // update result.
            Logger.WriteDebug("Telemetry", "'dotnet --list-runtimes' failed: " + ex.Message);
        }
    }

    #endregion
}
