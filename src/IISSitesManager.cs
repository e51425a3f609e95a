/*
 * Stops configured IIS sites and the application pools they use, then restarts what it stopped, by
 * running appcmd.exe as a child process and parsing its text output. EnumerateIISSites must run
 * first: it locates appcmd, which RunAppCmd needs, and keeps only the configured names that IIS
 * reports. StopIISSites calls it itself. Stopping handles sites before pools and records each one
 * it tried to stop. StartIISSites drains those records, pools before sites, so only what this
 * instance stopped is started again. Each stop or start polls the state until it matches or a
 * timeout passes, and failures become logged warnings.
 */
#pragma warning disable CS1591

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Gardatra.Updater.Common
{
    // Stops and starts IIS sites via the appcmd.exe management tool (no Microsoft.Web.Administration).
    internal class IISSitesManager
    {
        /// <summary>
        /// Each appcmd run may wait this long for the exit and then again for each output stream,
        /// so one call can block up to three times this value.
        /// </summary>
        private const int AppCmdTimeoutMilliseconds = 60000;
        /// <summary>
        /// WaitForState gives up after 30 s, polling every 500 ms, which is about 60 state queries
        /// per wait.
        /// </summary>
        private const int StateTimeoutMilliseconds = 30000;
        private const int StatePollIntervalMilliseconds = 500;

        /// <summary>
        /// Compared case-insensitively with the trimmed text appcmd prints for /text:state.
        /// </summary>
        private const string StateStarted = "Started";
        private const string StateStopped = "Stopped";

        /// <summary>
        /// The names as configured, possibly null or with blank entries. mExistingIISSites holds
        /// the trimmed subset that IIS actually reports.
        /// </summary>
        private readonly List<string> mIISSites;

        private readonly List<string> mExistingIISSites;
        /// <summary>
        /// Filled while stopping and drained by StartIISSites, so a second start call finds nothing
        /// to do.
        /// </summary>
        private readonly List<string> mStoppedIISSites;
        private readonly List<string> mStoppedApplicationPools;

        private readonly string mCaption;
        private readonly Logger mLogger;

        /// <summary>
        /// Null until EnumerateIISSites finds appcmd.exe. While it is null, RunAppCmd fails every
        /// command without starting a process.
        /// </summary>
        private string mAppCmdPath;
        /// <summary>
        /// Set before any early return, so enumeration runs at most once per instance, even when it
        /// fails.
        /// </summary>
        private bool mEnumerated;

        public IReadOnlyList<string> IISSites => mIISSites;
        public bool ElevationRequired { get; private set; }

        public IISSitesManager(List<string> iisSites, string caption, Logger logger)
        {
            mIISSites = iisSites;
            mExistingIISSites = new List<string>();
            mStoppedIISSites = new List<string>();
            mStoppedApplicationPools = new List<string>();
            mCaption = caption;
            mLogger = logger;
        }

        public static bool IsRunningAsAdministrator()
        {
            return ElevationManager.IsRunningAsAdministrator();
        }

        private static string FindInetSrvDirectory()
        {
            string windowsPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

            bool is32BitProcessOn64BitSystem = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess;
            // Windows redirects a 32-bit process on a 64-bit system from System32 to SysWOW64. The
            // Sysnative alias reaches the real System32 folder.
            string realSystemDirectory = is32BitProcessOn64BitSystem ? Path.Combine(windowsPath, "Sysnative") : Path.Combine(windowsPath, "System32");

            return Path.Combine(realSystemDirectory, "inetsrv");
        }

        public static string FindAppCmdPath()
        {
            string path = Path.Combine(FindInetSrvDirectory(), "appcmd.exe");

            // A missing appcmd.exe is taken to mean IIS is not installed, which IsIISInstalled
            // relies on.
            if (!File.Exists(path))
            {
                return null;
            }

            return path;
        }

        public static bool IsIISInstalled()
        {
            return FindAppCmdPath() != null;
        }

        public static string FindConfigPath()
        {
            // Only builds the path; nothing here checks that the file exists.
            return Path.Combine(FindInetSrvDirectory(), "config\\applicationHost.config");
        }

        /// <summary>
        /// Configured names are trimmed. A name containing a double quote is skipped, because every
        /// later appcmd argument wraps the name in double quotes. Matching against the IIS listing
        /// is case-insensitive, so " default web site " is kept as "default web site" when IIS
        /// lists "Default Web Site".
        /// </summary>
        public void EnumerateIISSites()
        {
            if (mEnumerated)
            {
                return;
            }

            mEnumerated = true;

            if (mIISSites == null || mIISSites.Count == 0)
            {
                return;
            }

            mLogger.WriteDebug(mCaption, LocalText.IISSitesEnumerating);

            mAppCmdPath = FindAppCmdPath();

            if (mAppCmdPath == null)
            {
                mLogger.WriteWarning(mCaption, LocalText.IISNotInstalled);

                return;
            }

            // Not being elevated is only a warning here. The listing below decides whether
            // ElevationRequired is set.
            bool isAdministrator = IsRunningAsAdministrator();

            if (!isAdministrator)
            {
                mLogger.WriteWarning(mCaption, LocalText.IISNotElevated);
            }

            AppCmdResult listResult = RunAppCmd("list site /text:name");

            if (!listResult.Succeeded)
            {
                mLogger.WriteWarning(mCaption, String.Format(LocalText.IISQueryFailed, listResult.ErrorMessage));

                // Without administrator permissions appcmd cannot read the IIS configuration; stopping and
                // starting the listed sites then requires elevation.
                ElevationRequired = !isAdministrator;

                return;
            }

            // SplitLines turns the listing, one site name per line, into trimmed non-empty
            // entries.
            List<string> availableIISSites = SplitLines(listResult.Output);

            foreach (string iisSite in mIISSites)
            {
                if (String.IsNullOrWhiteSpace(iisSite))
                {
                    continue;
                }

                string siteName = iisSite.Trim();

                if (siteName.IndexOf('"') >= 0)
                {
                    mLogger.WriteWarning(mCaption, String.Format(LocalText.IISSiteNameInvalid, siteName));

                    continue;
                }

                if (!availableIISSites.Contains(siteName, StringComparer.OrdinalIgnoreCase))
                {
                    mLogger.WriteWarning(mCaption, String.Format(LocalText.IISSiteNotExists, siteName));

                    continue;
                }

                mExistingIISSites.Add(siteName);
            }
        }

        /// <summary>
        /// The configured list is checked before enumerating, so no appcmd call runs when no sites
        /// are configured. Sites are stopped first, then the pools found through the same
        /// existing-site list.
        /// </summary>
        public void StopIISSites()
        {
            if (mIISSites == null || mIISSites.Count == 0)
            {
                return;
            }

            EnumerateIISSites();

            if (mExistingIISSites.Count == 0)
            {
                return;
            }

            mLogger.WriteDebug(mCaption, LocalText.IISSitesStopping);

            foreach (string siteName in mExistingIISSites)
            {
                StopIISSite(siteName);
            }

            foreach (string applicationPoolName in GetApplicationPools())
            {
                StopApplicationPool(applicationPoolName);
            }

            mLogger.WriteInfo(mCaption, LocalText.IISSitesStopped);
        }

        public void StartIISSites()
        {
            // Nothing was recorded, either because StopIISSites never ran or because everything
            // was already stopped.
            if (mStoppedApplicationPools.Count == 0 && mStoppedIISSites.Count == 0)
            {
                return;
            }

            mLogger.WriteDebug(mCaption, LocalText.IISSitesStarting);

            // Pools are started before the sites that use them. Each entry is removed before its
            // start, so a failed start does not stay queued for a later call.
            while (mStoppedApplicationPools.Count > 0)
            {
                string applicationPoolName = mStoppedApplicationPools[0];

                mStoppedApplicationPools.RemoveAt(0);

                StartApplicationPool(applicationPoolName);
            }

            while (mStoppedIISSites.Count > 0)
            {
                string siteName = mStoppedIISSites[0];

                mStoppedIISSites.RemoveAt(0);

                StartIISSite(siteName);
            }

            mLogger.WriteInfo(mCaption, LocalText.IISSitesStarted);
        }

        private void StopIISSite(string siteName)
        {
            // A site whose state query fails returns null, is not treated as stopped, and still
            // gets a stop attempt, unlike an application pool.
            if (String.Equals(GetIISSiteState(siteName), StateStopped, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            mLogger.WriteDebug(mCaption, String.Format(LocalText.IISSiteStopping, siteName));

            AppCmdResult result = RunAppCmd("stop site \"" + siteName + "\"");

            // Recorded before the result is checked, so a site whose stop failed or timed out
            // still gets a start attempt later.
            mStoppedIISSites.Add(siteName);

            if (!result.Succeeded)
            {
                mLogger.WriteWarning(mCaption, String.Format(LocalText.IISSiteStopFailed, siteName, result.ErrorMessage));

                return;
            }

            if (!WaitForIISSiteState(siteName, StateStopped))
            {
                mLogger.WriteWarning(mCaption, String.Format(LocalText.IISSiteStopFailed, siteName, LocalText.IISStateTimeout));
            }
        }

        private void StartIISSite(string siteName)
        {
            mLogger.WriteDebug(mCaption, String.Format(LocalText.IISSiteStarting, siteName));

            AppCmdResult result = RunAppCmd("start site \"" + siteName + "\"");

            if (!result.Succeeded)
            {
                mLogger.WriteWarning(mCaption, String.Format(LocalText.IISSiteStartFailed, siteName, result.ErrorMessage));

                return;
            }

            if (!WaitForIISSiteState(siteName, StateStarted))
            {
                mLogger.WriteWarning(mCaption, String.Format(LocalText.IISSiteStartFailed, siteName, LocalText.IISStateTimeout));
            }
        }

        private string GetIISSiteState(string siteName)
        {
            // The trimmed output is expected to be a single state word such as Started or Stopped.
            // A failed command or empty output yields null, which never equals an expected state.
            AppCmdResult result = RunAppCmd("list site \"" + siteName + "\" /text:state");

            if (!result.Succeeded || String.IsNullOrEmpty(result.Output))
            {
                return null;
            }

            return result.Output;
        }

        private bool WaitForIISSiteState(string siteName, string expectedState)
        {
            return WaitForState(() => GetIISSiteState(siteName), expectedState);
        }

        /// <summary>
        /// Collects the distinct pools of all applications in the existing sites, compared
        /// case-insensitively. For example, two sites that both use "DefaultAppPool" yield that
        /// pool once. A failed query for one site is logged, and the other sites are still scanned.
        /// Pool names containing a double quote are dropped for the same quoting reason as site
        /// names.
        /// </summary>
        private List<string> GetApplicationPools()
        {
            List<string> applicationPools = new List<string>();

            foreach (string siteName in mExistingIISSites)
            {
                AppCmdResult result = RunAppCmd("list app /site.name:\"" + siteName + "\" /text:applicationPool");

                if (!result.Succeeded)
                {
                    mLogger.WriteWarning(mCaption, String.Format(LocalText.IISApplicationPoolsFailed, siteName, result.ErrorMessage));

                    continue;
                }

                foreach (string applicationPoolName in SplitLines(result.Output))
                {
                    if (applicationPoolName.IndexOf('"') < 0 && !applicationPools.Contains(applicationPoolName, StringComparer.OrdinalIgnoreCase))
                    {
                        applicationPools.Add(applicationPoolName);
                    }
                }
            }

            return applicationPools;
        }

        // A running application pool can keep Windows files locked, even when the IIS sites are stopped.
        private void StopApplicationPool(string applicationPoolName)
        {
            string state = GetApplicationPoolState(applicationPoolName);

            // A null state means the pool could not be queried, so it is neither stopped nor
            // recorded for restarting.
            if (state == null || String.Equals(state, StateStopped, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            mLogger.WriteDebug(mCaption, String.Format(LocalText.IISApplicationPoolStopping, applicationPoolName));

            AppCmdResult result = RunAppCmd("stop apppool \"" + applicationPoolName + "\"");

            // Recorded before the result is checked, so a pool whose stop failed or timed out is
            // still started again by StartIISSites.
            mStoppedApplicationPools.Add(applicationPoolName);

            if (!result.Succeeded)
            {
                mLogger.WriteWarning(mCaption, String.Format(LocalText.IISApplicationPoolStopFailed, applicationPoolName, result.ErrorMessage));

                return;
            }

            if (!WaitForApplicationPoolState(applicationPoolName, StateStopped))
            {
                mLogger.WriteWarning(mCaption, String.Format(LocalText.IISApplicationPoolStopFailed, applicationPoolName, LocalText.IISStateTimeout));
            }
        }

        private void StartApplicationPool(string applicationPoolName)
        {
            mLogger.WriteDebug(mCaption, String.Format(LocalText.IISApplicationPoolStarting, applicationPoolName));

            AppCmdResult result = RunAppCmd("start apppool \"" + applicationPoolName + "\"");

            if (!result.Succeeded)
            {
                mLogger.WriteWarning(mCaption, String.Format(LocalText.IISApplicationPoolStartFailed, applicationPoolName, result.ErrorMessage));

                return;
            }

            if (!WaitForApplicationPoolState(applicationPoolName, StateStarted))
            {
                mLogger.WriteWarning(mCaption, String.Format(LocalText.IISApplicationPoolStartFailed, applicationPoolName, LocalText.IISStateTimeout));
            }
        }

        private string GetApplicationPoolState(string applicationPoolName)
        {
            AppCmdResult result = RunAppCmd("list apppool \"" + applicationPoolName + "\" /text:state");

            if (!result.Succeeded || String.IsNullOrEmpty(result.Output))
            {
                return null;
            }

            return result.Output;
        }

        private bool WaitForApplicationPoolState(string applicationPoolName, string expectedState)
        {
            return WaitForState(() => GetApplicationPoolState(applicationPoolName), expectedState);
        }

        /// <summary>
        /// Example: "a\r\n  b \r\n\r\n" gives ["a", "b"]. Null or empty text gives an empty list.
        /// </summary>
        private static List<string> SplitLines(string text)
        {
            List<string> lines = new List<string>();

            if (String.IsNullOrEmpty(text))
            {
                return lines;
            }

            foreach (string line in text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string value = line.Trim();

                if (value.Length > 0)
                {
                    lines.Add(value);
                }
            }

            return lines;
        }

        /// <summary>
        /// The state is checked before the timeout, so a match on the last poll still counts. Each
        /// getState call runs appcmd, so a whole wait can last longer than 30 s.
        /// </summary>
        private static bool WaitForState(Func<string> getState, string expectedState)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();

            while (true)
            {
                if (String.Equals(getState(), expectedState, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (stopwatch.ElapsedMilliseconds >= StateTimeoutMilliseconds)
                {
                    return false;
                }

                Thread.Sleep(StatePollIntervalMilliseconds);
            }
        }

        private sealed class AppCmdResult
        {
            public bool Succeeded { get; set; }
            public string Output { get; set; }
            public string ErrorMessage { get; set; }
        }

        /// <summary>
        /// Never throws. Every path returns a result, and the captured output is trimmed.
        /// </summary>
        private AppCmdResult RunAppCmd(string arguments)
        {
            if (mAppCmdPath == null)
            {
                return new AppCmdResult { Succeeded = false, Output = String.Empty, ErrorMessage = LocalText.IISNotInstalled };
            }

            StringBuilder standardOutput = new StringBuilder();
            StringBuilder standardError = new StringBuilder();

            try
            {
                // Both redirected streams are decoded with the OEM code page of the current
                // culture instead of the default encoding.
                Encoding encoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);

                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = mAppCmdPath,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = encoding,
                    StandardErrorEncoding = encoding
                };

                using Process process = new Process();

                process.StartInfo = startInfo;

                using ManualResetEventSlim outputClosed = new ManualResetEventSlim(false);
                using ManualResetEventSlim errorClosed = new ManualResetEventSlim(false);

                // A null Data marks the end of the stream and sets the matching event. Reading
                // both streams asynchronously keeps a full error pipe from stalling the child
                // while standard output is read.
                process.OutputDataReceived += (sender, e) =>
                {
                    if (e.Data == null)
                    {
                        outputClosed.Set();
                    }
                    else
                    {
                        standardOutput.AppendLine(e.Data);
                    }
                };

                process.ErrorDataReceived += (sender, e) =>
                {
                    if (e.Data == null)
                    {
                        errorClosed.Set();
                    }
                    else
                    {
                        standardError.AppendLine(e.Data);
                    }
                };

                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // WaitForExit alone does not ensure the asynchronous readers have delivered every
                // line, so the end-of-stream events are awaited too. If any of the three waits
                // times out, appcmd is killed and the partial output is returned as a failure.
                if (!process.WaitForExit(AppCmdTimeoutMilliseconds) || !outputClosed.Wait(AppCmdTimeoutMilliseconds) || !errorClosed.Wait(AppCmdTimeoutMilliseconds))
                {
                    try
                    {
                        if (!process.HasExited)
                        {
                            process.Kill();
                        }
                    }
                    catch (Exception)
                    {
                    }

                    return new AppCmdResult { Succeeded = false, Output = standardOutput.ToString().Trim(), ErrorMessage = String.Format(LocalText.IISCommandTimeout, arguments) };
                }

                string output = standardOutput.ToString().Trim();
                string error = standardError.ToString().Trim();

                // A nonzero exit code means failure. The message uses standard error, or standard
                // output when standard error is empty.
                if (process.ExitCode != 0)
                {
                    return new AppCmdResult
                    {
                        Succeeded = false,
                        Output = output,
                        ErrorMessage = String.Format(LocalText.IISCommandFailed, arguments, process.ExitCode, String.IsNullOrEmpty(error) ? output : error)
                    };
                }

                return new AppCmdResult { Succeeded = true, Output = output, ErrorMessage = null };
            }
            catch (Exception ex)
            {
                // Any exception, including one from creating the encoding or starting the process,
                // becomes a failed result carrying the exception text and the arguments.
                return new AppCmdResult { Succeeded = false, Output = standardOutput.ToString().Trim(), ErrorMessage = String.Format(LocalText.IISCommandError, arguments, ex.ToString()) };
            }
        }
    }
}
