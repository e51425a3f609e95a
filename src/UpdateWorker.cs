using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace Gardatra.Updater.Common
{
	/// <summary>
	/// Provides the core update logic and lifecycle management for repository-based file updates, including unattended
	/// self-update handling and database connectivity.
	/// </summary>
	public abstract class UpdateWorker
	{
		/// <summary>
		/// A single 10 s budget shared by all telemetry threads, not a timeout per thread.
		/// </summary>
		private static readonly TimeSpan TelemetryWaitTimeout = TimeSpan.FromSeconds(10);
		/// <summary>
		/// Static, so WaitForTelemetry also covers threads started by other workers, such as a
		/// self-update worker.
		/// </summary>
		private static readonly List<Thread> TelemetryThreads = new();      // thread of telemetry

		protected enum AddRepoFilesResult { Added, PackageNotFound, Failed }

		// progress reserved for the self-update check when it runs as a prefix of the normal update;
		// the self-update worker receives this value as its progress offset
		public const int SelfUpdateProgressPercent = 10;

		private readonly Logger mLogger;
		private readonly bool mForcedUpdate;
		private readonly string mCompareDirectory;
		private readonly string mTargetDirectory;
		private readonly string mBaseTempDirectory;
		private readonly string mTempDirectory;
		private readonly string mRepoUrl;
		private readonly string mSelfUpdateRepoUrl;
		private readonly string mSelfUpdateChannel;
		private readonly List<string> mPackages;
		private readonly List<string> mAccessDeniedPaths;
		private string? mAccessDeniedPhase;
		private bool mStopSignal;
		private int mRepoFileIndex;

		public Func<ElevationRequest, ElevationDecision>? RequestElevation;   // asked by the run whether to hand the update over to an elevated instance

		private string mProcessPath = null!;
		private string mProcessName = null!;
		private string mProcessDirectory = null!;
		private string mSelfUpdateDirectory = null!;

		protected abstract void OnRun();

		protected bool StopSignal { get { return mStopSignal; } }
		protected string CompareDirectory { get { return mCompareDirectory; } }
		protected string TargetDirectory { get { return mTargetDirectory; } }
		protected string BaseTempDirectory { get { return mBaseTempDirectory; } }
		protected string TempDirectory { get { return mTempDirectory; } }
		protected string RepoUrl { get { return mRepoUrl; } }
		protected string SelfUpdateRepoUrl { get { return mSelfUpdateRepoUrl; } }
		protected string SelfUpdateChannel { get { return mSelfUpdateChannel; } }
		protected List<string> Packages { get { return mPackages; } }
		protected Logger Logger { get { return mLogger; } }

		public int UpdateCount { get; protected set; }
		public bool Succeeded { get; private set; }
		public bool LogParameters { get; set; }
		public bool SelfUpdateInSameConsole { get; set; }                       // keep the self-update child process attached to the current console
		public int? SelfUpdateExitCode { get; private set; }                    // exit code returned by the self-update child process
		public bool IsSelfUpdateWorker { get; internal set; }                   // true when this worker executes the self-update child
		protected bool ForcedUpdate { get { return mForcedUpdate; } }
		protected bool RemoveUnlistedFiles { get; private set; }

		/// <summary>
		/// Paths this worker could not access. Collected across the whole run (RecordAccessDenied never
		/// aborts the file loops) so that one elevation can cover every path that needs it instead of
		/// asking once per file.
		/// </summary>
		public IReadOnlyList<string> AccessDeniedPaths
		{
			get
			{
				// Returns a copy so callers can enumerate it while file loops are still adding
				// paths.
				lock (mAccessDeniedPaths)
					return Array.AsReadOnly(mAccessDeniedPaths.ToArray());
			}
		}

		/// <summary>True when the run was handed over to an elevated instance.</summary>
		public bool ElevationRequired { get; private set; }
		public bool OnDemandInstall { get; set; }                               // indicates whether the update is performed on demand or scheduled
		public bool DryRun { get; set; }                                        // report what would be updated without performing any write operation

		private readonly Dictionary<string, Dictionary<string, PackagesManifestEntry>> mRepoManifests = new(StringComparer.OrdinalIgnoreCase);   // per-channel repo manifests, cached per update run

		/// <summary>
		/// Initializes a new instance of the UpdateWorker class with the specified logging, update mode, file
		/// selection, and directory configuration.
		/// </summary>
		/// <param name="logger">The logger used to record update operations and status messages. Cannot be null.</param>
		/// <param name="forcedUpdate">true to force the update even if the target files are up to date; otherwise, false.</param>
		/// <param name="packages">The list of packages to update. Cannot be null.</param>
		/// <param name="compareDirectory">The directory used for comparison or backup during the update process. Cannot be null or empty.</param>
		/// <param name="targetDirectory">The directory where updated files will be placed. Cannot be null or empty.</param>
		/// <param name="tempDirectory">The directory used for temporary files during the update. Cannot be null.</param>
		/// <param name="repoUrl">The URL of the software repository to update from. Cannot be null.</param>
		/// <param name="selfUpdateRepoUrl">The repository URL used for updater self-updates. A fragment (for example https://repo.example.com/updater#preview) sets the self-update channel.</param>
		/// <exception cref="ArgumentNullException">Thrown if logger, packages, compareDirectory, targetDirectory, tempDirectory or repoUrl is null.</exception>
		/// <exception cref="ArgumentException">Thrown if compareDirectory or targetDirectory is an empty string.</exception>
		public UpdateWorker(Logger logger, bool forcedUpdate, List<string> packages, string compareDirectory, string targetDirectory, string tempDirectory, string repoUrl, string selfUpdateRepoUrl)
		{
			if (logger == null)
				throw new ArgumentNullException(nameof(logger));

			mLogger = logger;
			mForcedUpdate = forcedUpdate;

			if (packages == null)
				throw new ArgumentNullException(nameof(packages));

			mPackages = packages;

			// CompareDirectory
			if (compareDirectory == null)
				throw new ArgumentNullException(nameof(compareDirectory));

			// Whitespace-only input is rejected. The separator trimming below happens only after
			// this check.
			if (compareDirectory.Trim().Length == 0)
				throw new ArgumentException(nameof(compareDirectory));

			// Example: " C:\App\ " becomes "C:\App" before expansion. GetFullPath then resolves
			// relative paths against the current directory.
			compareDirectory = compareDirectory.Trim().TrimEnd('\\').TrimEnd('/'); // trim backslash and slash
			compareDirectory = PathUtil.ExpandPath(compareDirectory);
			compareDirectory = Path.GetFullPath(compareDirectory);
			mCompareDirectory = compareDirectory;													// CompareDirectory

			// TargetDirectory
			if (targetDirectory == null)
				throw new ArgumentNullException(nameof(targetDirectory));

			if (targetDirectory.Trim().Length == 0)
				throw new ArgumentException(nameof(targetDirectory));

			targetDirectory = targetDirectory.Trim().TrimEnd('\\').TrimEnd('/'); // trim backslash and slash
			targetDirectory = PathUtil.ExpandPath(targetDirectory);
			targetDirectory = Path.GetFullPath(targetDirectory);
			mTargetDirectory = targetDirectory;														// TargetDirectory

			// TempDirectory
			if (tempDirectory == null)
				throw new ArgumentNullException(nameof(tempDirectory));

			tempDirectory = tempDirectory.Trim().TrimEnd('\\').TrimEnd('/');						// trim backslash and slash
			tempDirectory = PathUtil.ExpandPath(tempDirectory);
			tempDirectory = Path.GetFullPath(tempDirectory);

			mBaseTempDirectory = tempDirectory;
			// Each process gets its own subdirectory under the base temp directory (for example
			// "<temp>/4711"), and PerformCleanup deletes only that subdirectory. A self-update
			// worker created inside this process gets the same subdirectory. Its cleanup runs
			// before this worker's OnStartup creates it again, because Run downloads the
			// self-update first.
			mTempDirectory = Path.Combine(tempDirectory, Process.GetCurrentProcess().Id.ToString());	// TempDirectory

			// RepoUrl
			mRepoUrl = (repoUrl ?? throw new ArgumentNullException(nameof(repoUrl))).TrimEnd('/');     // RepoUrl

			// SelfUpdateRepoUrl - an optional fragment selects the self-update channel
			SelfUpdateSource selfUpdateSource = SelfUpdateSource.Parse(selfUpdateRepoUrl);
			mSelfUpdateRepoUrl = selfUpdateSource.RepoUrl;
			mSelfUpdateChannel = selfUpdateSource.Channel;

			// Remaining
			mAccessDeniedPaths = new();
			mStopSignal = false;
			mRepoFileIndex = 0;
			LogParameters = true;
		}

		/// <summary>
		/// Signals the current process to stop as soon as possible.
		/// </summary>
		/// <remarks>Calling this method sets an internal flag that causes the process to terminate at the
		/// next opportunity. No guarantee is made regarding immediate termination or resource cleanup.</remarks>
		public void Stop()
		{
			mStopSignal = true;
		}

		/// <summary>
		/// Remembers a path as access-denied together with the phase of the first occurrence.
		/// Returns true when the exception describes an access situation (or no exception is given) - the caller may then
		/// skip the file, step or whole loop; read-only files are no permission problem and return false so they keep
		/// their regular error handling.
		/// </summary>
		protected bool RecordAccessDenied(string path, Exception? ex, string phase = "Run")
		{
			// Blank paths are never recorded.
			if (string.IsNullOrWhiteSpace(path))
				return false;

			if (ex is not null)
			{
				if (ex is not UnauthorizedAccessException)
					return false;

				try
				{
					// A read-only file fails for every account, so elevation would not help.
					if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0)
						return false;
				}
				catch (Exception)
				{
					// attribute lookup failed - treat it as an access situation
				}
			}

			lock (mAccessDeniedPaths)
			{
				// Paths differing only in case are recorded once.
				if (!mAccessDeniedPaths.Contains(path, StringComparer.OrdinalIgnoreCase))
					mAccessDeniedPaths.Add(path);

				// Keeps the phase of the first access problem; later ones do not overwrite it.
				mAccessDeniedPhase ??= phase;
			}

			return true;
		}

		/// <summary>
		/// Asks the host whether the run should be handed over to an elevated instance when paths were access-denied.
		/// Returns false when nothing was recorded, no callback is registered, the process is elevated already or the host declines.
		/// </summary>
		private bool TryRequestElevation()
		{
			string[] paths;
			string phase;
			lock (mAccessDeniedPaths)
			{
				if (mAccessDeniedPaths.Count == 0)
					return false;

				// Copied under the lock, so the request gets a fixed list even if paths are still
				// being recorded.
				paths = mAccessDeniedPaths.ToArray();
				phase = mAccessDeniedPhase ?? string.Empty;
			}
			// A host without a callback gets the regular error summary instead.
			if (RequestElevation is null)
				return false;

			// an already elevated process gains nothing from elevating once more - report the missing permission instead
			bool alreadyElevated = ElevationManager.IsElevatedChild();
			bool isAdministrator = ElevationManager.IsRunningAsAdministrator();
			// Elevating again cannot help an elevated process. Returning false lets Run write the
			// failure summary.
			if (alreadyElevated || isAdministrator)
			{
				Logger.WriteError(LocalText.Update, LocalText.ElevationAlreadyElevated, Logger.MakeHelpTopicProperty("already-elevated"));
				Logger.WriteInfo(LocalText.Update, $"Policy=Elevate; Phase={phase}; Result=AlreadyElevated; IsElevatedChild={alreadyElevated}; IsAdministrator={isAdministrator}");
				return false;
			}

			ElevationDecision decision = RequestElevation.Invoke(new ElevationRequest(paths, phase, isAdministrator, alreadyElevated));
			// Any answer other than Restart counts as declined.
			if (decision != ElevationDecision.Restart)
			{
				Logger.WriteError(LocalText.Update, $"Policy=Elevate; Phase={phase}; Result=Declined ({decision}).", Logger.MakeHelpTopicProperty("elevation-required"));
				return false;
			}

			ElevationRequired = true;
			Logger.WriteInfo(LocalText.Update, $"Policy=Elevate; Phase={phase}; Result=Handing the update over to an elevated instance.");

			return true;
		}

		/// <summary>
		/// Executes the software update operation, handling startup, execution, and shutdown phases and producing a
		/// summary log entry of the results.
		/// </summary>
		/// <remarks>The method manages the complete update process, including initialization, main
		/// processing, and cleanup. It logs progress, errors, and warnings to the configured logger. All exceptions
		/// encountered during the operation are caught and reported in the returned log entry. This method is typically
		/// used for automated software update scenarios.</remarks>
		/// <returns>A <see cref="LogEntry"/> containing the outcome of the update operation, including a summary of progress,
		/// warnings, errors, or exceptions that occurred during execution.</returns>
		public LogEntry? Run(bool performSelfUpdate, bool performSelfUpdateReplace, bool performSelfUpdateCleanup, int? selfUpdateParentProcessId = null, bool autoStartAfterSelfUpdate = false, bool selfUpdateOnly = false)
		{
			DateTime start = DateTime.Now;
			LogEntry logEntry = new() { Level = LogLevel.Info };
			// The logger can be shared with a self-update worker, so success is measured by errors
			// added during this run.
			int backupErrorCount = Logger.ErrorCount;

			Succeeded = false;

			try
			{
				if (performSelfUpdateReplace)
				{
					// The replace and cleanup modes run in child processes. They wait for the
					// parent to exit so that its files are no longer locked. Returning null writes
					// neither a summary nor telemetry; an InvalidOperationException still reaches
					// the catch below.
					WaitForSelfUpdateParentExit(selfUpdateParentProcessId);

					if (!PerformSelfUpdateReplace())
						throw new InvalidOperationException("Updater maintenance failed.");

					return null;
				}

				if (performSelfUpdateCleanup)
				{
					WaitForSelfUpdateParentExit(selfUpdateParentProcessId);

					if (!PerformSelfUpdateCleanup(autoStartAfterSelfUpdate))
						throw new InvalidOperationException("Updater maintenance failed.");

					return null;
				}

				// When a newer updater was downloaded, this process does not run the normal
				// update. On Windows the chain is: this process → the copy in SelfUpdate
				// (--self-update-replace) → the new updater in the install directory
				// (--self-update-cleanup) → a fresh run with --self-update-progress-base. Each
				// step waits for the previous process to exit.
				if (performSelfUpdate && PerformSelfUpdateDownload())
				{
					if (SelfUpdateReplacesInPlace)
					{
						if (!PerformSelfUpdateInPlace(autoStartAfterSelfUpdate))
							throw new InvalidOperationException("Updater maintenance failed.");
					}
					else
					{
						PerformSelfUpdateRestart();
					}

					return null;
				}

				// Reached only when no self-update was started. Errors logged since the start mean
				// the check itself failed.
				if (selfUpdateOnly)
				{
					logEntry.Timestamp = DateTime.Now;
					logEntry.Properties["TotalPercent"] = "100";
					logEntry.Caption = LocalText.CaptionSelfUpdate;

					if (Logger.ErrorCount > backupErrorCount)
					{
						logEntry.Level = LogLevel.Error;
						logEntry.Message = LocalText.SelfUpdateCheckFailed;
					}
					else
					{
						Succeeded = true;
						logEntry.Level = LogLevel.Info;
						logEntry.Message = LocalText.SelfUpdateNotNeeded;
					}

					logEntry.Properties["RunSummary"] = "true";    // log the completion status
					Logger.Write(logEntry);

					return logEntry;
				}

				// When startup fails, OnRun and OnShutdown are skipped and Succeeded stays false.
				bool continueRun = OnStartup();
				if (continueRun)
				{
					OnRun();
					// Cleanup runs before elevation is requested, so the temp directory is gone
					// even when the run is handed over.
					OnShutdown();
				}

				// the access problems are resolved (at most) by ONE elevation of the whole run -
				// avoid announcing an error and a summary that the re-run will overwrite or invalidate
				if (TryRequestElevation())
					return null;

				// Reached only when no elevation took over. A handover returns null above with no
				// summary, no telemetry and Succeeded still false.
				Succeeded = continueRun && !StopSignal && Logger.ErrorCount == backupErrorCount;       // this instance was stopped by the user or any of its steps failed - reporting other instances' errors is misleading

				// log the completion status
				DateTime endTime = DateTime.Now;
				double durationInSeconds = (endTime - start).TotalSeconds;

				logEntry.Timestamp = endTime;

				if (StopSignal)
				{
					logEntry.Level = LogLevel.Warning;
					logEntry.Caption = LocalText.Interrupted;
					logEntry.Message = string.Format(LocalText.UpdateInterrupted, durationInSeconds);
				}
				else if (Logger.ErrorCount > 0)
				{
					logEntry.Level = LogLevel.Error;
					logEntry.Caption = LocalText.Failed;
					logEntry.Message = string.Format(LocalText.UpdateFailed, durationInSeconds);
				}
				else if (Logger.WarningCount > 0)
				{
					logEntry.Level = LogLevel.Warning;
					logEntry.Caption = LocalText.CompletedWithWarnings;
					logEntry.Message = string.Format(LocalText.UpdateCompletedWithWarnings, durationInSeconds);
				}
				else if (UpdateCount == 0)
				{
					// Only the completed branches set TotalPercent to 100; interrupted and failed
					// runs leave progress where it was.
					logEntry.Properties["TotalPercent"] = "100";
					logEntry.Level = LogLevel.Info;
					logEntry.Caption = LocalText.NothingDone;
					logEntry.Message = string.Format(LocalText.UpdateCompleted, durationInSeconds);
				}
				else
				{
					logEntry.Properties["TotalPercent"] = "100";
					logEntry.Level = LogLevel.Info;
					logEntry.Caption = LocalText.Completed;
					logEntry.Message = string.Format(LocalText.UpdateCompleted, durationInSeconds);
				}
			}
			catch (Exception ex) 
			{
				// Exceptions from the maintenance modes also end here and get a summary and
				// telemetry.
				logEntry.Timestamp = DateTime.Now;
				logEntry.Level = LogLevel.Error;
				logEntry.Caption = string.Format(LocalText.UnhandledError, ex.Message);
				logEntry.Message = ex.ToString();
			}

			logEntry.Properties["RunSummary"] = "true";    // log the completion status
			Logger.Write(logEntry);
			// Telemetry starts only after the summary has been written; the early null returns
			// never reach this line.
			StartTelemetry(); // start telemetry in a separate thread
			return logEntry;
		}
		
		protected virtual void PerformTelemetry() { }

		private void StartTelemetry()
		{
			// Background thread, so telemetry that was not awaited never keeps the process alive.
			Thread telemetryThread = new(() =>
			{
				// An exception escaping a thread would end the process, so telemetry failures are
				// swallowed.
				try { PerformTelemetry(); } catch { }
			}) { IsBackground = true, Name = "Telemetry" };

			lock (TelemetryThreads)
				TelemetryThreads.Add(telemetryThread);

			telemetryThread.Start();
		}

		public static void WaitForTelemetry()
		{
			Thread[] telemetryThreads;

			lock (TelemetryThreads)
			{
				telemetryThreads = TelemetryThreads.ToArray();
				// Cleared when taken, so each thread is awaited by at most one call.
				TelemetryThreads.Clear();
			}

			Stopwatch stopwatch = Stopwatch.StartNew();

			foreach (Thread thread in telemetryThreads)
			{
				// Example: the first thread takes 7 s, so the second gets 3 s. Once the budget is
				// used up, the remaining threads are not awaited.
				TimeSpan remainingTimeout = TelemetryWaitTimeout - stopwatch.Elapsed;

				if (remainingTimeout <= TimeSpan.Zero || !thread.Join(remainingTimeout))
					return;
			}
		}

		/// <summary>
		/// Performs initialization logic before the update process begins. This method can
		/// be overridden in derived classes to customize startup behavior.
		/// </summary>
		/// <returns>true if initialization succeeds and the update process should continue; otherwise, false to abort the startup
		/// sequence.</returns>
		protected virtual bool OnStartup()
		{
			Logger.WriteInfo(LocalText.CaptionStartup, Logger.Prompt);

			if (LogParameters)
			{
				if (mForcedUpdate)
				{
					Logger.WriteInfo(LocalText.CaptionStartup, LocalText.ForcedUpdateMode);
				}

                if (OnDemandInstall)
                {
                    Logger.WriteInfo(LocalText.CaptionStartup, LocalText.OnDemandInstallMode);
                }

                Logger.WriteInfo(LocalText.CaptionStartup, "Target directory: " + TargetDirectory);
				Logger.WriteInfo(LocalText.CaptionStartup, "Temp directory: " + TempDirectory);
				Logger.WriteInfo(LocalText.CaptionStartup, "Repo URL: " + mRepoUrl);

				for (int i = 0; i < mPackages.Count; i++)
					Logger.WriteInfo(LocalText.CaptionStartup, $"Packages[{i}]: {mPackages[i]}");
			}

			if (!CreateDirectoryIfNotExists(null, LocalText.CaptionStartup, TempDirectory))
				return false;

			return true;
		}

		protected virtual void OnShutdown()
		{
			PerformCleanup(null, LocalText.Cleanup);
		}

		protected SqlConnectionStringBuilder CreateConnectionStringBuilder(string connectionString)
		{
			SqlConnectionStringBuilder csb = new(connectionString);

			if (!string.IsNullOrEmpty(csb.Password))
				csb.Password = ConnectionManager.DecodePassword(csb.Password);

			ConnectionManager.ApplyDefaultEncrypt(csb);
			return csb;
        }

        protected bool ConnectToDatabase(SqlConnection connection, SqlConnectionStringBuilder csb)
		{
			string caption = string.Format(LocalText.DatabaseConnect, csb.DataSource, csb.InitialCatalog);
			Logger.WriteInfo(null, caption);

			try
			{
				connection.Open();
			}
			catch (Exception ex)
			{
				Logger.WriteError(caption, string.Format(LocalText.DatabaseError, ex.ToString()));
				return false;
			}

			return true;
        }

        protected string? DownloadChannelTxt(int? totalPercent, string caption, string channel)
		{
			Logger.WriteDebug(caption, LocalText.DownloadChannelTxt, Logger.MakeTotalPercentProperty(totalPercent));
			// construct the URL for the channel file
			string channelUrl = $"{mRepoUrl}/channel-{channel}.txt";
			try
			{
				// Blocks the calling thread until the download finishes.
				HttpDownloadResult<string> response = HttpDownloadClient.DownloadStringAsync(new Uri(channelUrl)).GetAwaiter().GetResult();
				if (!response.Succeeded)
				{
					Logger.WriteError(caption, string.Format(LocalText.DownloadFileError, channelUrl, response.GetErrorDetails()), Logger.MakeHelpTopicProperty("repo-unreachable"));
					return null;
				}

				string text = TextUtil.TrimNewLines(response.Value);
				// The channel file holds a path relative to the repository. Example: channel
				// "stable" whose file contains "2.1.0" plus a newline gives "<repo>/2.1.0". The
				// constructor strips a trailing slash from the repo URL, so exactly one slash
				// joins them.
				return mRepoUrl + "/" + text;
			}
			catch (Exception ex)
			{
				Logger.WriteError(caption, string.Format(LocalText.DownloadFileError, channelUrl, ex.ToString()), Logger.MakeHelpTopicProperty("repo-unreachable"));
				return null;
			}
		}

		protected async Task<bool> DownloadRepoFileAsync(int? totalPercent, string caption, RepoFile repoFile, string zipFilePath)
		{
			Logger.WriteDebug(caption, LocalText.DownloadRepoFile, Logger.MakeTotalPercentProperty(totalPercent));
			try
			{
				HttpDownloadResult<long> response = await HttpDownloadClient.DownloadFileAsync(new Uri(repoFile.RepoUrl, repoFile.ZipName), zipFilePath);
				if (!response.Succeeded)
				{
					Logger.WriteError(caption, string.Format(LocalText.DownloadFileError, response.Url, response.GetErrorDetails()), Logger.MakeHelpTopicProperty("repo-unreachable"));
					return false;
				}

				// The byte count reported by the download is stored as the zip size.
				repoFile.ZipSize = response.Value;
			}
			catch (Exception ex)
			{
				Logger.WriteError(caption, string.Format(LocalText.DownloadFileError, repoFile.ZipName, ex.ToString()), Logger.MakeHelpTopicProperty("repo-unreachable"));
				return false;
			}

			return true;
		}

		private async Task<Dictionary<string, PackagesManifestEntry>?> GetRepoManifestAsync(string repoUrlBase)
		{
			// Only successfully parsed manifests are cached, so a failed load is tried again on
			// the next call. Keys ignore case.
			if (mRepoManifests.TryGetValue(repoUrlBase, out Dictionary<string, PackagesManifestEntry>? cached))
				return cached;

			string manifestUrl = repoUrlBase + "/packages.json";
			string caption = "packages.json";
			Logger.WriteDebug(null, string.Format(LocalText.DownloadFrom, manifestUrl));

			HttpDownloadResult<string> response = await HttpDownloadClient.DownloadStringAsync(new Uri(manifestUrl));
			if (!response.Succeeded)
			{
				Logger.WriteError(caption, string.Format(LocalText.DownloadFileError, manifestUrl, response.GetErrorDetails()), Logger.MakeHelpTopicProperty("repo-unreachable"));
				return null;
			}

			PackagesManifest? manifest;
			try
			{
				manifest = JsonUtil.FromJson<PackagesManifest>(response.Value);
			}
			catch (Exception ex)
			{
				Logger.WriteError(caption, string.Format(LocalText.DownloadFileError, manifestUrl, ex.Message), Logger.MakeHelpTopicProperty("repo-unreachable"));
				return null;
			}

			// An empty manifest is treated as a failure and is not cached.
			if (manifest?.Packages == null || manifest.Packages.Count == 0)
			{
				Logger.WriteError(caption, string.Format(LocalText.DownloadFileError, manifestUrl, "The package manifest lists no package."), Logger.MakeHelpTopicProperty("repo-unreachable"));
				return null;
			}

			Dictionary<string, PackagesManifestEntry> packages = new(StringComparer.Ordinal);
			foreach (PackagesManifestEntry entry in manifest.Packages)
			{
				// Null entries and blank ids are skipped. When an id appears twice, the later
				// entry replaces the earlier one.
				if (entry != null && !string.IsNullOrWhiteSpace(entry.Id))
					packages[entry.Id.Trim()] = entry;
			}

			mRepoManifests[repoUrlBase] = packages;
			return packages;
		}

		protected async Task<AddRepoFilesResult> AddRepoFilesAsync(string repoUrlBase, string package, string channel, List<RepoFile> remoteRepoFiles)
		{
			if (string.IsNullOrEmpty(repoUrlBase) || string.IsNullOrWhiteSpace(package))
				return AddRepoFilesResult.Failed;       // skip this package if the repoUrlBase or package is empty

			if (remoteRepoFiles == null)
				throw new ArgumentNullException(nameof(remoteRepoFiles));

			Dictionary<string, PackagesManifestEntry>? manifest = await GetRepoManifestAsync(repoUrlBase);
			if (manifest == null)
				return AddRepoFilesResult.Failed;       // the repository or its manifest is unavailable

			string packageId = package.Trim();
			// Ids are matched case-sensitively after trimming, so "App" does not find "app". A
			// missing package is reported separately from a failed repository.
			if (!manifest.TryGetValue(packageId, out PackagesManifestEntry? manifestEntry))
				return AddRepoFilesResult.PackageNotFound;       // the package is not offered by this repository - not a repository failure

			// A relative reference resolved against a base URI replaces the base's last segment.
			// Appending "packages.json" keeps repoUrlBase whole. Example:
			// "<base>/2.1.0/packages.json" with "bin/a.zip" gives "<base>/2.1.0/bin/a.zip".
			Uri repoBase = new(repoUrlBase + "/packages.json");	// base URL the file names are resolved against
			// Sticky: once any package asks for it, unlisted files are removed for the rest of
			// this worker's lifetime.
			if (manifestEntry.RemoveUnlistedFiles)
				RemoveUnlistedFiles = true;

			bool ignoreCase = Path.DirectorySeparatorChar == '\\'; // ignore case for local file systems
			foreach (RepoFile repoFile in RepoFileFactory.Create(manifestEntry.Files, repoBase, channel))
			{
				// When several packages list the same file, the first one added wins. Comparison
				// ignores case only where the directory separator is a backslash.
				if (!remoteRepoFiles.Any(rf => rf.IsSameFileAs(repoFile, ignoreCase)))
				{
					// The index is never reset, so it increases across all packages and channels
					// in the order files were added.
					repoFile.Index = mRepoFileIndex++;
					remoteRepoFiles.Add(repoFile);
				}
			}

			return AddRepoFilesResult.Added;
			}

		/// <summary>
		/// Returns the version identifier from a repository URL base - the last path segment, for example 2.1.0 from https://repo.example.com/stable/2.1.0.
		/// Returns the input unchanged when it is null, empty or whitespace.
		/// </summary>
		protected static string GetRepoUrlBaseVersion(string repoUrlBase)
		{
			if (string.IsNullOrWhiteSpace(repoUrlBase))
				return repoUrlBase;

			string trimmed = repoUrlBase.TrimEnd('/');
			int pos = trimmed.LastIndexOf('/');

			// Example: "<repo>/stable/2.1.0/" gives "2.1.0". Without any slash the whole trimmed
			// string is returned.
			return pos >= 0 ? trimmed.Substring(pos + 1) : trimmed;
		}

		protected List<string> GetEffectivePackages()
		{
			List<string> effectivePackages = new();
			if (mPackages == null)
				return effectivePackages;

			foreach (string package in mPackages)
			{
				if (string.IsNullOrWhiteSpace(package))
					continue;

				string trimmed = package.Trim();
				// Entries starting with '#' are comments. Duplicates are kept.
				if (trimmed.StartsWith("#", StringComparison.Ordinal))
					continue; // skip commented lines

				effectivePackages.Add(trimmed);
			}

			return effectivePackages;
		}

		public enum TestRepoFileResult
		{
			Supress,                    // supress the test result, no logging
			Skip,                       // skip the file, no update needed
			SkipIfExists,               // skip the file if it exists, even if it does not match the repoFile
			SkipIfNotExists,            // skip the file if it does not exist, even if it does not match the repoFile
			UpdateForced,               // update the file, because the update is forced
			UpdateNotExists,			// update the file, because it does not exist locally
			UpdateNewer,				// update the file, because the remote file is newer
			UpdateSizeMismatch,			// update the file, because the file size does not match
			DeleteIfExists				// delete the file, because it exists
		}

		protected TestRepoFileResult TestRepoFile(string filePath, RepoFile repoFile)
		{
			FileInfo localFile = new(filePath);

			// The update modes are checked before the forced flag, so a forced update never
			// recreates a DELETE file, and never overwrites a NOTEXIST file that already exists.
			// Mode names must be uppercase.
			switch (repoFile.UpdateMode)
			{
				case "DELETE":
					if (localFile.Exists)
						return TestRepoFileResult.DeleteIfExists;
					else
						return TestRepoFileResult.Supress;

				case "EXISTS":
					// In on-demand install mode a missing EXISTS file falls through and gets
					// installed.
					if (!localFile.Exists && !OnDemandInstall)
						return TestRepoFileResult.SkipIfNotExists;
					break;

				case "NOTEXIST":
					if (localFile.Exists)
						return TestRepoFileResult.SkipIfExists;
					break;
			}

			if (mForcedUpdate)
				return TestRepoFileResult.UpdateForced;

			// A forced update wins over every check below, including a missing file.
			if (!localFile.Exists)
				return TestRepoFileResult.UpdateNotExists;

			// allow a tolerance of one minute between the timestamps
			// https://stackoverflow.com/questions/8347494/why-is-datetime-millisecond-precision-only-two-digits
			if (Math.Abs((repoFile.DateTime - localFile.LastWriteTime).TotalMinutes) > 1)
			{
				// Reached when the timestamps differ by more than one minute in either direction.
				// Example: remote 10:00:00 against local 10:01:30. The content is read only when
				// the sizes already match.
				if (repoFile.FileSize == localFile.Length && repoFile.IsContentOf(localFile.FullName))
				{
					// same content but a different timestamp - only the timestamp is wrong
					// a dry run leaves the timestamp untouched, so every following dry run reports the file again instead of silently changing it
					if (!DryRun)
						TrySetLastWriteTime(localFile, repoFile.DateTime);

					return TestRepoFileResult.Skip;
				}

				return TestRepoFileResult.UpdateNewer;
			}

			// Within the tolerance only the size decides, e.g. remote 10:00:00 against local
			// 10:00:45 with equal size gives Skip.
			if (repoFile.FileSize != localFile.Length)
				return TestRepoFileResult.UpdateSizeMismatch;

			return TestRepoFileResult.Skip;
        }

		private static void TrySetLastWriteTime(FileInfo file, DateTime dateTime)
		{
			try { file.LastWriteTime = dateTime; } catch (Exception) { /* a read-only file keeps its date - the next run compares the content again */ }
		}

		protected bool ProcessTestResult(int? totalPercent, string caption, TestRepoFileResult result)
		{
			// True means nothing more to do for this file. False means the caller must update or
			// delete it.
			switch (result)
			{
				case TestRepoFileResult.Supress:
					return true;        // file is not updated, but we do not log that because this file has not been chosen for an update at all

				case TestRepoFileResult.Skip:
					Logger.WriteDebug(caption, LocalText.FileSkippedNoUpdate, Logger.MakeKindPropertyTaskItem(), Logger.MakeTestRepoFileResultProperty("Skip"), Logger.MakeTotalPercentProperty(totalPercent));
					return true;

				case TestRepoFileResult.SkipIfExists:
					Logger.WriteDebug(caption, LocalText.FileSkippedExists, Logger.MakeKindPropertyTaskItem(), Logger.MakeTestRepoFileResultProperty("SkipIfExists"), Logger.MakeTotalPercentProperty(totalPercent));
					return true;

				case TestRepoFileResult.SkipIfNotExists:
					Logger.WriteDebug(caption, LocalText.FileSkippedNotExists, Logger.MakeKindPropertyTaskItem(), Logger.MakeTestRepoFileResultProperty("SkipIfNotExists"), Logger.MakeTotalPercentProperty(totalPercent));
					return true;

				case TestRepoFileResult.UpdateForced:
					Logger.WriteDebug(caption, LocalText.FileUpdateForced, Logger.MakeKindPropertyTaskItem(), Logger.MakeTestRepoFileResultProperty("UpdateForced"), Logger.MakeTotalPercentProperty(totalPercent));
					break;

				case TestRepoFileResult.UpdateNotExists:
					Logger.WriteDebug(caption, LocalText.FileUpdateNotExists, Logger.MakeKindPropertyTaskItem(), Logger.MakeTestRepoFileResultProperty("UpdateNotExists"), Logger.MakeTotalPercentProperty(totalPercent));
					break;

				case TestRepoFileResult.UpdateNewer:
					Logger.WriteDebug(caption, LocalText.FileUpdateNewer, Logger.MakeKindPropertyTaskItem(), Logger.MakeTestRepoFileResultProperty("UpdateNewer"), Logger.MakeTotalPercentProperty(totalPercent));
					break;

				case TestRepoFileResult.UpdateSizeMismatch:
					Logger.WriteDebug(caption, LocalText.FileUpdateSizeMismatch, Logger.MakeKindPropertyTaskItem(), Logger.MakeTestRepoFileResultProperty("UpdateSizeMismatch"), Logger.MakeTotalPercentProperty(totalPercent));
					break;

                case TestRepoFileResult.DeleteIfExists:
                    Logger.WriteDebug(caption, LocalText.FileDeleteIfExists, Logger.MakeKindPropertyTaskItem(), Logger.MakeTestRepoFileResultProperty("DeleteIfExists"), Logger.MakeTotalPercentProperty(totalPercent));
                    break;

                default:
					throw new ArgumentOutOfRangeException(nameof(result));
			}

			return false;
		}

		protected void PerformCleanup(int? totalPercent, string caption)
		{
			// Warning level: a leftover temp directory must not turn a finished update into a
			// failed one.
			DeleteDirectoryIfExists(totalPercent, caption, mTempDirectory, LogLevel.Warning);
		}

		protected bool ExtractFile(int? totalPercent, string caption, string sourceFile, string targetDirectory)
		{
			try
			{
				// This overload throws IOException when a file already exists, and that is not
				// recorded as access denied. The target should come from RecreateDirectory.
				ZipFile.ExtractToDirectory(sourceFile, targetDirectory);
			}
			catch (Exception ex)
			{
				bool accessDenied = RecordAccessDenied(targetDirectory, ex);
				Logger.WriteError(caption, AppendAccessDeniedHint(string.Format(LocalText.ExtractFileError, sourceFile, ex.ToString()), accessDenied), Logger.MakeTotalPercentProperty(totalPercent), Logger.MakeKindPropertyTaskItem());
				return false;
			}
			return true;
		}

		/// <summary>
		/// Prepares an empty directory, deleting and recreating an existing one.
		/// </summary>
		protected bool RecreateDirectory(int? totalPercent, string caption, string directoryPath)
		{
            // A failed delete is logged as an error and may record an access-denied path; in that
            // case nothing is created.
            if (!DeleteDirectoryIfExists(totalPercent, caption, directoryPath))
                return false;

            if (!CreateDirectoryIfNotExists(totalPercent, caption, directoryPath))
                return false;

            return true;
        }

        protected bool CreateDirectoryIfNotExists(int? totalPercent, string caption, string directoryPath)
		{
			if (Directory.Exists(directoryPath))
				return true;    // directory already exists

			try
			{
				Directory.CreateDirectory(directoryPath);
			}
			catch (Exception ex)
			{
				bool accessDenied = RecordAccessDenied(directoryPath, ex);
				Logger.WriteError(caption, AppendAccessDeniedHint(string.Format(LocalText.CreateDirectoryError, directoryPath, ex.Message), accessDenied), Logger.MakeTotalPercentProperty(totalPercent));
				return false;
			}
			return true;
		}

		protected bool DeleteDirectoryIfExists(int? totalPercent, string caption, string directoryPath, LogLevel logLevel = LogLevel.Error, int retryCount = 5, int retryInterval = 1000)
		{
			if (!Directory.Exists(directoryPath))
				return true;    // directory does not exist

			try
			{
				// retryCount 5 means up to six attempts with five pauses, about 5 s with the
				// defaults.
				int i = 0;

				while(true)
				{
					try
					{
						Directory.Delete(directoryPath, true);
						break;
					}
					catch
					{
						if (i >= retryCount) throw;

						Thread.Sleep(retryInterval);
					}

					i++;
				}
			}
			catch (Exception ex)
			{
				// Warning-level failures never ask for elevation and do not raise the error count,
				// so they cannot fail the run.
				bool accessDenied = logLevel == LogLevel.Error && RecordAccessDenied(directoryPath, ex);
				Logger.Write(logLevel, caption, AppendAccessDeniedHint(string.Format(LocalText.DeleteDirectoryError, directoryPath, ex.Message), accessDenied), Logger.MakeTotalPercentProperty(totalPercent));
				return false;
			}

			return true;
		}

		protected bool ArchiveFileIfExists(int? totalPercent, string caption, string rootDirectory, string sourceFilePath, string targetDirectory)
		{
			if (!File.Exists(sourceFilePath))
				return true;    // file does not exist

			// The source must lie under rootDirectory. Example: root "C:\App" and source
			// "C:\App\bin\a.dll" give "bin\a.dll" under the archive directory.
			string relativePath = sourceFilePath.Substring(rootDirectory.Length, sourceFilePath.Length - rootDirectory.Length);
			relativePath = relativePath.TrimStart('\\').TrimStart('/');
			string targetFilePath = Path.Combine(targetDirectory, relativePath);
			string? targetFileDir = Path.GetDirectoryName(targetFilePath);

			if (!CreateDirectoryIfNotExists(totalPercent, caption, targetFileDir!))
				return false;

			// An archived copy that already exists is kept, so the first archived version wins.
			if (File.Exists(targetFilePath))
			{
				// an archived copy exists already - just remove the source file
				if (!DeleteFileIfExists(totalPercent, caption, sourceFilePath, LogLevel.Error))
					return false;
			}
			else
			{
				// move the file to the target directory
				try
				{
					File.Move(sourceFilePath, targetFilePath);
				}
				catch (Exception ex)
				{
					bool accessDenied = RecordAccessDenied(sourceFilePath, ex);
					Logger.WriteError(caption, AppendAccessDeniedHint(string.Format(LocalText.MoveFileError, sourceFilePath, ex.Message), accessDenied), Logger.MakeTotalPercentProperty(totalPercent));
					return false;
				}
			}

			return true;
		}

		protected bool DeleteFileIfExists(int? totalPercent, string caption, string filePath, LogLevel logLevel = LogLevel.Error)
		{
			return DeleteFileIfExists(totalPercent, caption, null, filePath, logLevel);
		}

		protected bool DeleteFileIfExists(int? totalPercent, string caption, string? directory, string filePath, LogLevel logLevel = LogLevel.Error)
		{
			string combinedFilePath = directory == null ? filePath : Path.Combine(directory, filePath);

			if (!File.Exists(combinedFilePath))
				return true;    // file does not exist

			try
			{
				File.Delete(combinedFilePath);
			}
			catch (Exception ex)
			{
				bool accessDenied = logLevel == LogLevel.Error && RecordAccessDenied(combinedFilePath, ex);      // warning-level failures are expected (resource locks etc.) and elevation cannot help
				Logger.Write(logLevel, caption, AppendAccessDeniedHint(string.Format(LocalText.DeleteFileError, combinedFilePath, ex.Message), accessDenied), Logger.MakeTotalPercentProperty(totalPercent));
				return false;
			}

			return true;
		}

		protected bool CopyFile(int? totalPercent, string caption, string sourceFilePath, string targetDirectory, int retryCount = 5, int retryInterval = 1000)
		{
			// The file keeps its name and lands directly in targetDirectory; its source
			// subdirectories are not kept.
			string destFilePath = Path.Combine(targetDirectory, Path.GetFileName(sourceFilePath));

			try
			{
				int i = 0;

				while (true)
				{
					try
					{
						File.Copy(sourceFilePath, destFilePath, true);
						break;
					}
					catch
					{
						// Every failure is retried, not only locks, e.g. a missing source is tried
						// six times before being reported.
						if (i >= retryCount) throw;

						Thread.Sleep(retryInterval);
					}

					i++;
				}
			}
			catch (Exception ex)
			{
				bool accessDenied = RecordAccessDenied(destFilePath, ex);
				Logger.Write(LogLevel.Error, caption, AppendAccessDeniedHint(string.Format(LocalText.CopyFileError, sourceFilePath, targetDirectory, ex.Message), accessDenied), Logger.MakeTotalPercentProperty(totalPercent));
				return false;
			}

			return true;
		}

		private string AppendAccessDeniedHint(string message, bool accessDenied)
		{
			if (!accessDenied)
				return message;

			return message + " " + LocalText.AccessDeniedHint;
		}

		private void SetupSelfUpdate()
		{
			// Each process of the self-update chain calls this to derive paths from its own
			// executable location.
			mProcessPath = Process.GetCurrentProcess().MainModule!.FileName;      // absolute path of the running process
			mProcessName = Path.GetFileName(mProcessPath);
			mProcessDirectory = Path.GetDirectoryName(mProcessPath)!;
			mSelfUpdateDirectory = Path.Combine(mProcessDirectory, "SelfUpdate"); // root directory for self-update operations
		}

		/// <summary>
		/// Creates the updater package worker used for its own self-update. Derived workers must return an unstarted
		/// worker for the requested package and directories without changing the current worker state.
		/// </summary>
		protected virtual UpdateWorkerClient CreateSelfUpdateWorker(string packageId, string processDirectory, string selfUpdateDirectory, bool forcedUpdate)
		{
			// The running installation is the compare directory and the SelfUpdate directory is
			// the target, so only changed updater files land in SelfUpdate.
			return new UpdateWorkerClientHttp
			(
				Logger, null, forcedUpdate, 0, 1, SelfUpdateChannel,
				new List<string>() { packageId },
				null,
				null,
				processDirectory,
				selfUpdateDirectory,
				BaseTempDirectory,
				SelfUpdateRepoUrl,          // repoUrl defines the repository holding the latest updater package
                SelfUpdateRepoUrl,          // selfUpdateRepoUrl
                null                        // on demand install mode off
            );
		}

		/// <summary>
		/// Start the self-update process.
		/// </summary>
		public bool PerformSelfUpdateDownload()
		{
			Logger.WriteInfo(LocalText.CaptionSelfUpdate, LocalText.Download);

			// Without PackageId metadata no self-update happens, and Run continues with the normal
			// update.
			string? packageId = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "PackageId")?.Value;
			if (string.IsNullOrEmpty(packageId))
				return false;

			int? netFrameworkRelease = SelfUpdatePackage.GetInstalledNetFrameworkRelease();
			string selectedPackageId = SelfUpdatePackage.Select(packageId, netFrameworkRelease);
			// A different package was selected, so the update is forced. Then every file is taken
			// from the other package instead of being compared with the current installation.
			bool forcedUpdate = !string.Equals(selectedPackageId, packageId, StringComparison.Ordinal);
			Logger.WriteDebug(LocalText.CaptionSelfUpdate,
				$"PackageId={selectedPackageId}; OwnPackageId={packageId}; NetFrameworkRelease={netFrameworkRelease?.ToString() ?? "-"}; RepoUrl={SelfUpdateRepoUrl}; Channel={SelfUpdateChannel}");

			SetupSelfUpdate();

			// A fresh SelfUpdate directory ensures that only files downloaded in this check can be
			// copied over the installation.
			if (!RecreateDirectory(null, LocalText.CaptionSelfUpdate, mSelfUpdateDirectory))
				return false;

			UpdateWorkerClient worker = CreateSelfUpdateWorker(selectedPackageId, mProcessDirectory, mSelfUpdateDirectory, forcedUpdate);
			// Set before Run so the child behaves as the self-update worker throughout its run.
			worker.IsSelfUpdateWorker = true;
			string backupCaptionPrefix = Logger.CaptionPrefix;
			float backupTotalPercentRangeStart = Logger.TotalPercentRangeStart;
			float backupTotalPercentRangeEnd = Logger.TotalPercentRangeEnd;
			try
			{
				Logger.CaptionPrefix = backupCaptionPrefix + LocalText.CaptionSelfUpdate + " - ";
				Logger.TotalPercentRangeStart = backupTotalPercentRangeStart;
				// The child reports progress inside the first 10 % of this worker's range.
				// Example: range 20..80 gives the child 20..26. The range is restored in finally.
				Logger.TotalPercentRangeEnd = backupTotalPercentRangeStart + ((backupTotalPercentRangeEnd - backupTotalPercentRangeStart) * SelfUpdateProgressPercent / 100f); // adapt the total percent to total percent of the series
				worker.Run(false, false, false);
			}
			finally
			{
				Logger.CaptionPrefix = backupCaptionPrefix;
				Logger.TotalPercentRangeStart = backupTotalPercentRangeStart;
				Logger.TotalPercentRangeEnd = backupTotalPercentRangeEnd;
			}

			// no newer version is available - remove the SelfUpdate directory
			bool selfUpdateNeeded = worker.Succeeded && worker.UpdateCount > 0;
			// A self-update counts as needed only when the child both succeeded and updated at
			// least one file. Otherwise the directory is removed at warning level, so a failed
			// removal does not fail the run.
			if (!selfUpdateNeeded)
			{
				DeleteDirectoryIfExists(null, LocalText.CaptionSelfUpdate, mSelfUpdateDirectory, LogLevel.Warning);
			}
			return selfUpdateNeeded;
		}

		private void PerformSelfUpdateRestart()
		{
			Logger.WriteInfo(LocalText.CaptionSelfUpdate, LocalText.SelfUpdateRestart);
			SetupSelfUpdate();

			string newFilePath = Path.Combine(mSelfUpdateDirectory, mProcessName);
			List<string> args = Environment.GetCommandLineArgs().ToList();
			// The first element of GetCommandLineArgs is the program itself, not an argument.
			args.RemoveAt(0); // remove ProcessName
			args.RemoveAll(a => a.StartsWith("--self-update-replace=", StringComparison.Ordinal)); // remove the self-update state of a previous restart
			args.RemoveAll(a => a.StartsWith("--self-update-cleanup=", StringComparison.Ordinal)); // remove the cleanup argument of a previous restart
			// The previous state arguments are removed first, so repeated restarts never stack
			// several replace or cleanup arguments. This PID lets the child wait for this process
			// to exit.
			args.Insert(0, $"--self-update-replace={Process.GetCurrentProcess().Id}");

			StartSelfUpdateProcess(newFilePath, args);
		}

		private void StartSelfUpdateProcess(string fileName, IEnumerable<string> arguments)
		{
			ProcessStartInfo startInfo = new()
			{
				FileName = fileName
			};

			// Arguments are joined into one command line, so each one is quoted to survive spaces.
			startInfo.Arguments = string.Join(" ", arguments.Select(TextUtil.QuoteProcessArgument));
			// With UseShellExecute the child gets its own console window; without it the child
			// shares the current one. The started process is not awaited; its handle is disposed
			// right away.
			startInfo.UseShellExecute = !SelfUpdateInSameConsole;

			using Process? newProcess = Process.Start(startInfo);
		}

		private bool PerformSelfUpdateReplace()
		{
			Logger.WriteInfo(LocalText.CaptionSelfUpdate, LocalText.Update);
			SetupSelfUpdate();

			// In replace mode this process runs from the SelfUpdate copy, so its own directory is
			// the source and the install directory is its parent.
			string sourceDirectory = mProcessDirectory;                                         // ".../SelfUpdate"
			string targetDirectory = Path.GetFullPath(Path.Combine(sourceDirectory, ".."));     // parent directory of the SelfUpdate directory

			// Files are copied, not moved, because the running executable lives in the source
			// directory. The SelfUpdate directory is removed later by the cleanup process, after
			// this one has exited.
			foreach (string sourceFile in Directory.GetFiles(sourceDirectory, "*.*",SearchOption.AllDirectories))
			{
				string relativePath = sourceFile.Substring(sourceDirectory.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);     // remove the prefix path
                string targetFile = Path.Combine(targetDirectory, relativePath);													    
				string? targetFileDir = Path.GetDirectoryName(targetFile);

				if (!CreateDirectoryIfNotExists(null, LocalText.CaptionSelfUpdate, targetFileDir!))
					return false;

				if (!CopyFile(null, LocalText.CaptionSelfUpdate, sourceFile, targetFileDir!))
					return false;

				Logger.WriteInfo(LocalText.CaptionSelfUpdate, LocalText.FileUpdated, Logger.MakeKindPropertyTaskItem(), Logger.MakeFileNameProperty(relativePath));
			}

			string newFilePath = Path.Combine(targetDirectory, mProcessName);
			List<string> args = Environment.GetCommandLineArgs().Skip(1).Where(a => !a.StartsWith("--self-update-replace=", StringComparison.Ordinal)).Where(a => !a.StartsWith("--self-update-cleanup=", StringComparison.Ordinal)).ToList();
			// The cleanup process receives this PID so it can wait for this process to exit before
			// deleting the SelfUpdate directory.
			args.Insert(0, $"--self-update-cleanup={Process.GetCurrentProcess().Id}");

			if (File.Exists(newFilePath))
			{
				StartSelfUpdateProcess(newFilePath, args);
			}
			else
			{
				// A missing executable makes Run throw, so the failure is logged as the summary
				// instead of silently stopping the chain.
				return false;
			}

			return true;
		}

		private void WaitForSelfUpdateParentExit(int? parentProcessId)
		{
			// Maintenance modes need the parent's id; without it Run reports an error rather than
			// touching files that may still be locked.
			if (parentProcessId == null)
				throw new InvalidOperationException("The self-update parent process ID is missing.");

			// GetProcessById throws ArgumentException when no process has that id, meaning the
			// parent has already exited.
			try
			{
				using Process parentProcess = Process.GetProcessById(parentProcessId.Value);

				// Waits at most 60 s. The TimeoutException is caught by Run and becomes an error
				// summary.
				if (!parentProcess.WaitForExit(60000))
					throw new TimeoutException($"The self-update parent process {parentProcessId.Value} did not exit within 60 seconds.");
			}
			catch (ArgumentException)
			{
				// The parent process has already exited.
			}
		}

		private bool PerformSelfUpdateCleanup(bool autoStartAfterSelfUpdate)
		{
			Logger.WriteInfo(LocalText.CaptionSelfUpdate, LocalText.Cleanup);
			SetupSelfUpdate();

			if (!DeleteDirectoryIfExists(null, LocalText.CaptionSelfUpdate, mSelfUpdateDirectory, LogLevel.Warning))
				return false;

			StartSelfUpdateProcess(mProcessPath, GetRestartArguments(autoStartAfterSelfUpdate));
			return true;
		}

		private static List<string> GetRestartArguments(bool autoStartAfterSelfUpdate)
		{
			// drop the self-update state of the previous process - the restart carries a fresh progress base
			List<string> restartArguments = Environment.GetCommandLineArgs().Skip(1)
				.Where(a => !a.StartsWith("--self-update-replace=", StringComparison.Ordinal))
				.Where(a => !a.StartsWith("--self-update-cleanup=", StringComparison.Ordinal))
				.Where(a => !a.StartsWith("--self-update-progress-base=", StringComparison.Ordinal)).ToList();

			if (autoStartAfterSelfUpdate)
			{
				// The short alias -s counts too, so the flag is never added twice.
				if (!restartArguments.Any(a => a == "-s" || a == "--auto-start"))
					restartArguments.Insert(0, "--auto-start");
			}

			// The restarted run starts its progress at SelfUpdateProgressPercent (10), the share
			// already used by the self-update check.
			restartArguments.Insert(0, $"--self-update-progress-base={SelfUpdateProgressPercent}");
			return restartArguments;
		}

		// on Windows the running updater is replaced by a restarted copy from the SelfUpdate directory; other platforms replace it in place
		private static bool SelfUpdateReplacesInPlace => !OperatingSystem.IsWindows();

		private bool PerformSelfUpdateInPlace(bool autoStartAfterSelfUpdate)
		{
			Logger.WriteInfo(LocalText.CaptionSelfUpdate, LocalText.Update);
			SetupSelfUpdate();

			// move the new files over the updater's own files while this process still runs
			if (!MoveSelfUpdateFiles())
				return false;

			// Files are already in place at this point, so a cleanup problem is only a warning.
			Logger.WriteInfo(LocalText.CaptionSelfUpdate, LocalText.Cleanup);
			DeleteDirectoryIfExists(null, LocalText.CaptionSelfUpdate, mSelfUpdateDirectory, LogLevel.Warning);     // best effort - a failed cleanup must not look like a failed update

			Logger.WriteInfo(LocalText.CaptionSelfUpdate, LocalText.SelfUpdateRestart);
			ProcessStartInfo restartStartInfo = new()
			{
				FileName = mProcessPath,
				UseShellExecute = false
			};
			foreach (string argument in GetRestartArguments(autoStartAfterSelfUpdate))
				restartStartInfo.ArgumentList.Add(argument); // ArgumentList keeps arguments with spaces intact on POSIX (different from the Windows Arguments string above)

			// wait for the restart so that the exit code of this (old) process is the exit code of the updated updater
			using Process restartProcess = Process.Start(restartStartInfo)!;
			// Blocks until the updated updater finishes, then passes its exit code on as this
			// process's result.
			restartProcess.WaitForExit();
			SelfUpdateExitCode = restartProcess.ExitCode;
			return true;
		}

		private bool MoveSelfUpdateFiles()
		{
			// Move (not copy): files the new updater no longer ships must not linger next to it.
			foreach (string sourceFile in Directory.GetFiles(mSelfUpdateDirectory, "*", SearchOption.AllDirectories))
			{
				// Paths are relative to the SelfUpdate directory, e.g. "SelfUpdate/lib/a.dll"
				// becomes "lib/a.dll" under the process directory.
				string relativePath = Path.GetRelativePath(mSelfUpdateDirectory, sourceFile);
				string targetFile = Path.Combine(mProcessDirectory, relativePath);
				string? targetFileDir = Path.GetDirectoryName(targetFile);

				if (!CreateDirectoryIfNotExists(null, LocalText.CaptionSelfUpdate, targetFileDir!))
					return false;
				// A failure stops the loop with the earlier files already replaced at their
				// targets.
				try
				{
					// Atomic replace: on POSIX rename(2) swaps the install-dir inode while the executing process keeps
					// the current updater inode - a copy would truncate the updater's own binaries in place.
					File.Move(sourceFile, targetFile, true);
				}
				catch (Exception ex)
				{
					bool accessDenied = RecordAccessDenied(targetFile, ex);
					Logger.Write(LogLevel.Error, LocalText.CaptionSelfUpdate, AppendAccessDeniedHint(string.Format(LocalText.CopyFileError, sourceFile, targetFileDir!, ex.Message), accessDenied));
					return false;
				}

				Logger.WriteInfo(LocalText.CaptionSelfUpdate, LocalText.FileUpdated, Logger.MakeKindPropertyTaskItem(), Logger.MakeFileNameProperty(relativePath));
			}

			return true;
		}
	}
}
