/*
 * Parses the command line and settings, builds one update worker, runs it once and turns its
 * outcome into the process exit code. With no repository connection string the worker is an HTTP
 * client that updates the target directory; with one it is a server worker that mirrors the
 * repository into that database. Settings come from the app config first and may then be replaced
 * by a config argument, which is why the language is set twice. Elevation arguments are stripped
 * before the remaining arguments are checked, and any unrecognized argument ends the run with code
 * 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Gardatra.Updater.Common;

/// <summary>
/// Gardatra.Updater.Console: reads the settings, runs one update (or the server mirror) and
/// returns its exit code.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        // A failed ICU check exits with 1 before any settings are read.
        if (!IcuCheck.EnsureAvailable())
            return 1;

        // appcmd.exe and sc.exe write in the OEM code page, which .NET has only through this provider.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        ConfigManager.UseAppConfigFile();
        // Set from the app config so that an error from the config argument below is already
        // localized.
        LocalText.SetLanguage(UpdaterSettings.Language);

        // Takes args by ref so the consumed config argument is removed; on failure its message is
        // printed and the run exits with 1.
        if (!ConfigManager.TryApplyConfigArgument(ref args, out string error))
        {
            Console.Error.WriteLine(error);
            return 1;
        }

        // Set again because the config argument may have replaced the settings, including the
        // language.
        LocalText.SetLanguage(UpdaterSettings.Language);
        // Elevation arguments are removed here so the loop below does not reject them as unknown.
        ElevationManager.RemoveElevationArguments(ref args, out bool onDemandInstall);

        int? replaceParentId = null, cleanupParentId = null;
        int? progressBase = null;
        bool autoKill = false, autoStart = false, forcedUpdate = false, dryRun = false;
        string? executeArgument = null;
        // Prefixed values go through int.Parse, which throws on a non-numeric value; "-c" and
        // "--auto-close" are accepted and otherwise ignored. executeArgument keeps its
        // "--execute=" prefix because elevation passes it on whole, while the client receives only
        // the text after the "=".
        foreach (string arg in args)
        {
            if (arg.StartsWith("--self-update-replace=", StringComparison.Ordinal))
                replaceParentId = int.Parse(arg["--self-update-replace=".Length..]);
            else if (arg.StartsWith("--self-update-cleanup=", StringComparison.Ordinal))
                cleanupParentId = int.Parse(arg["--self-update-cleanup=".Length..]);
            else if (arg.StartsWith("--self-update-progress-base=", StringComparison.Ordinal))
                progressBase = int.Parse(arg["--self-update-progress-base=".Length..]);
            else if (arg.StartsWith("--execute=", StringComparison.Ordinal))
                executeArgument = arg;
            else if (arg == "--auto-kill")
                autoKill = true;
            else if (arg == "-s" || arg == "--auto-start")
                autoStart = true;
            else if (arg == "--force")
                forcedUpdate = true;
            else if (arg == "--dry-run")
                dryRun = true;
            else if (arg != "-c" && arg != "--auto-close")
            {
                Console.Error.WriteLine(string.Format(LocalText.MenuUnknownArgument, arg));
                return 1;
            }
        }

        // progressBase shifts where this run's percentages start within the overall progress.
        Logger logger = new() { MinLevel = Logger.ParseLogLevel(UpdaterSettings.LogLevel) };
        logger.AddEntryProcessor(logger.SendToConsole);
        if (progressBase.HasValue)
            logger.TotalPercentRangeStart = progressBase.Value;

        // All validation errors are logged before the run exits with 1.
        List<string> errors = UpdaterSettings.Validate();
        if (errors.Count > 0)
        {
            foreach (string message in errors)
                logger.WriteError(LocalText.ConfigError, message);
            return 1;
        }

        // A blank temp directory falls back to the system temp path, and a blank version becomes
        // null.
        string tempDirectory = string.IsNullOrWhiteSpace(UpdaterSettings.TempDirectory) ? Path.GetTempPath() : UpdaterSettings.TempDirectory;
        string? version = string.IsNullOrWhiteSpace(UpdaterSettings.Version) ? null : UpdaterSettings.Version;
        UpdateWorker worker;
        UpdateWorkerClient? client = null;
        // The target directory is passed twice, and the server worker gets a one-item channel
        // list.
        if (string.IsNullOrEmpty(UpdaterSettings.RepoConnectionString))
        {
            client = new UpdateWorkerClientHttp(logger, executeArgument?["--execute=".Length..]!, forcedUpdate, UpdaterSettings.ArchivesCount, UpdaterSettings.ThreadsCount,
                UpdaterSettings.Channel, UpdaterSettings.Packages, UpdaterSettings.WindowsServices!, UpdaterSettings.IISSites!,
                UpdaterSettings.TargetDirectory, UpdaterSettings.TargetDirectory, tempDirectory, UpdaterSettings.RepoUrl, UpdaterSettings.SelfUpdateRepoUrl, version!);
            // Running processes block the update unless --auto-kill was given.
            client.KillProcesses = ProcessKillPolicy.CreateBlockUnlessAutoKill(logger, autoKill);
            worker = client;
        }
        else
        {
            worker = new UpdateWorkerServer(logger, forcedUpdate, UpdaterSettings.RepoConnectionString, new List<string> { UpdaterSettings.Channel }, UpdaterSettings.Packages,
                UpdaterSettings.LocalRepoDirectory!, UpdaterSettings.TargetDirectory, UpdaterSettings.TargetDirectory, tempDirectory, UpdaterSettings.RepoUrl, UpdaterSettings.SelfUpdateRepoUrl);
        }

        worker.DryRun = dryRun;
        worker.OnDemandInstall = onDemandInstall;
        worker.RequestElevation = ElevationPolicy.CreateAlwaysElevate(logger);
        worker.SelfUpdateInSameConsole = true;

        // Self-update is on only when SelfUpdateRepoUrl is not blank; the parent id comes from the
        // replace argument first, then from cleanup.
        LogEntry? summary = worker.Run(!string.IsNullOrWhiteSpace(UpdaterSettings.SelfUpdateRepoUrl), replaceParentId.HasValue, cleanupParentId.HasValue,
            replaceParentId ?? cleanupParentId, autoStart);

        int exitCode;
        // The checks run in order: elevation, then a self-update exit code, then a missing
        // summary, then success, where a client also needs PerformExecute to succeed.
        if (worker.ElevationRequired)
            ElevationManager.TryStartElevated(logger, executeArgument!, out exitCode, onDemandInstall);
        else if (worker.SelfUpdateExitCode.HasValue)
            exitCode = worker.SelfUpdateExitCode.Value;
        else if (summary == null)
            exitCode = 0;   // the replace or cleanup step of a self-update, or its restart, took over
        else
            exitCode = worker.Succeeded && (client == null || client.PerformExecute()) ? 0 : 1;

        // Runs for every exit code, so a result is not lost before the process ends.
        UpdateWorker.WaitForTelemetry();
        return exitCode;
    }
}
