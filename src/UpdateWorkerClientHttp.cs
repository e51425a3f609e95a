/*
 * Runs one HTTP-based update pass: it resolves a repository base URL from the channel lookup or an
 * explicit version, then collects remote file entries for each effective package. If any package
 * is missing, it reports them and stops. Otherwise it works out affected and unlisted files,
 * prepares containers, and then reports a dry run, only deletes unlisted files, or processes files
 * in parallel. Worker tasks share one queue of repo files and the progress field mTotalPercent,
 * and each file goes through pre-processing, download and post-processing in that order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Gardatra.Updater.Common;

public class UpdateWorkerClientHttp : UpdateWorkerClient
{
    /// <summary>
    /// When this is null or empty, the base URL comes from the channel lookup; otherwise it is
    /// appended to RepoUrl, so "2.1" gives RepoUrl + "/2.1".
    /// </summary>
    private readonly string mExplicitVersion;

    public UpdateWorkerClientHttp(
        Logger logger,
        string toExecute,
        bool forcedUpdate,
        int archivesCount,
        int threadsCount,
        string channel,
        List<string> packages,
        List<string> windowsServices,
        List<string> iisSites,
        string compareDirectory,
        string targetDirectory,
        string tempDirectory,
        string repoUrl,
        string selfUpdateRepoUrl,
        string explicitVersion = null)
        : base(logger, toExecute, forcedUpdate, archivesCount, threadsCount, channel, packages, windowsServices, iisSites, compareDirectory, targetDirectory, tempDirectory, repoUrl, selfUpdateRepoUrl)
    {
        mExplicitVersion = explicitVersion;
    }

    protected override void OnRun()
    {
        base.OnRun();
        if (StopSignal)
            return;

        this.Logger.WriteInfo(LocalText.UpdateSearching, null, Logger.MakeTotalPercentProperty(0));
        string baseUrl = string.IsNullOrEmpty(mExplicitVersion) ? DownloadChannelTxt(null, LocalText.UpdateSearching, mChannel) : RepoUrl + "/" + mExplicitVersion;

        // An empty URL means no version could be resolved, so the run ends here.
        if (string.IsNullOrEmpty(baseUrl))
            return;

        Version = UpdateWorker.GetRepoUrlBaseVersion(baseUrl);

        List<RepoFile> remoteRepoFiles = new List<RepoFile>();
        List<string> missingPkgs = new List<string>();

        foreach (var effectivePackage in GetEffectivePackages())
        {
            if (StopSignal)
                return;

            // .Result blocks until this package's entries are appended to remoteRepoFiles. Any
            // result other than Added or PackageNotFound aborts the whole run.
            UpdateWorker.AddRepoFilesResult addRepoFilesResult = AddRepoFilesAsync(baseUrl, effectivePackage, mChannel, remoteRepoFiles).Result;
            if (addRepoFilesResult == UpdateWorker.AddRepoFilesResult.PackageNotFound)
                missingPkgs.Add(effectivePackage);
            else if (addRepoFilesResult != UpdateWorker.AddRepoFilesResult.Added)
                return;
        }

        // Missing packages are gathered across the whole loop so that one report names all of
        // them.
        if (missingPkgs.Count > 0)
        {
            // ReSharper disable once RedundantArgumentDefaultValue
            ReportPackagesNotFound(LocalText.UpdatePackagesNotFoundInVersion, UpdateWorker.GetRepoUrlBaseVersion(baseUrl), missingPkgs);
            return;
        }

        List<string> unlistedFiles = FindUnlistedFiles(remoteRepoFiles);
        // The error count is captured first, so a failure inside PrepareAffectedFiles can be told
        // apart from there simply being nothing to update.
        int errorCountBefore = Logger.ErrorCount;
        bool affected = PrepareAffectedFiles(remoteRepoFiles);
        if (!affected && (StopSignal || this.Logger.ErrorCount != errorCountBefore))
            return;

        // Containers are flagged as needed when files will change or unlisted files will be
        // deleted.
        if (!PrepareContainers(remoteRepoFiles, affected || unlistedFiles.Count > 0))
            return;

        if (DryRun)
        {
            ReportDryRun(unlistedFiles);
            return;
        }

        // With nothing affected, cleanup of unlisted files is the only work left.
        if (!affected)
        {
            DeleteUnlistedFiles(unlistedFiles);
            return;
        }

        this.Logger.WriteInfo(LocalText.Update, null, Logger.MakeTotalPercentProperty(0));
        if (!FinalAffectedProcessCheck())
            return;
        Task<bool>[] taskArray = new Task<bool>[mThreadsCount];
        // With no archive directory, the file phase spans the full 100 percent. Each file adds an
        // equal share, so 4 files add 25 each.
        float productUpdateProgressPercent = ArchiveDirectory != null ? ProductUpdateProgressPercent : 100;
        try
        {
            ConcurrentQueue<RepoFile> repoFilesQueue = new ConcurrentQueue<RepoFile>(remoteRepoFiles);
            // All workers drain the same queue, so mThreadsCount caps the parallelism instead of
            // pre-splitting the list.
            for (int index = 0; index < taskArray.Length; ++index)
                taskArray[index] = Task.Run(() => ProcessRepoFilesTask(repoFilesQueue, remoteRepoFiles.Count, productUpdateProgressPercent / remoteRepoFiles.Count));

            Task.WaitAll(taskArray);

            // A false result from any worker becomes an exception, so the catch logs it and
            // unlisted files are not deleted.
            for (int index = 0; index < taskArray.Length; ++index)
            {
                if (!taskArray[index].Result)
                    throw new InvalidOperationException("One or more update tasks failed.");
            }

            DeleteUnlistedFiles(unlistedFiles);
        }
        catch (Exception ex)
        {
            this.Logger.WriteError(string.Format(LocalText.UnhandledErrorDetail, ex.Message), ex.ToString(), Logger.MakeTotalPercentProperty(mTotalPercent));
        }
    }

    private async Task<bool> ProcessRepoFilesTask(ConcurrentQueue<RepoFile> repoFilesQueue, int totalFilesCount, float totalPercentDelta)
    {
        do
        {
            // An empty queue ends this worker with success.
            if (!repoFilesQueue.TryDequeue(out RepoFile repoFile))
                return true;

            if (!await ProcessRepoFileAsync(repoFile, totalFilesCount))
                return false;

            // The workers share the field, so the increment is made under the queue's lock.
            lock (repoFilesQueue)
                mTotalPercent += totalPercentDelta;
            this.Logger.WriteInfo(null, null, Logger.MakeTotalPercentProperty(mTotalPercent));
        }
        while (!StopSignal);

        // Leaving the loop because StopSignal is set counts as failure, so OnRun logs an error.
        return false;
    }

    private async Task<bool> ProcessRepoFileAsync(RepoFile repoFile, int repoFilesCount)
    {
        using (BeginRepoFileScope(repoFile, repoFilesCount))
        {
            return await ProcessRepoFileInScopeAsync(repoFile);
        }
    }

    private async Task<bool> ProcessRepoFileInScopeAsync(RepoFile repoFile)
    {
        // mTotalPercent is read here without the lock and truncated for display. If the test
        // passes, the local file already matches and the download is skipped.
        if (!PreProcessRepoFile((int)mTotalPercent, repoFile, out string caption, out UpdateWorker.TestRepoFileResult testResult, out string fileDirectory, out string filePath, out string zipFilePath, out bool testPassed))
            return false;
        if (testPassed)
            return true;
        // The downloaded zip must exist before PostProcessRepoFile can use zipFilePath.
        if (!await DownloadRepoFileAsync((int)mTotalPercent, caption, repoFile, zipFilePath))
            return false;
        if (!PostProcessRepoFile((int)mTotalPercent, caption, testResult, filePath, fileDirectory, zipFilePath))
            return false;
        return true;
    }
}
