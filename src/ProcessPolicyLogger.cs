/*
 * Turns process snapshots and shutdown outcomes into "Policy=...;" log lines.
 * ProcessShutdownResult works out Succeeded from the error and the processes still running.
 * ProcessPolicyLogger formats snapshots and results and sends each line by level to WriteWarning,
 * WriteError (with the "processes-running" help topic) or WriteInfo, so the Logger's warning and
 * error counts go up.
 */
namespace Gardatra.Updater.Common;

public sealed class ProcessSnapshot
{
	public int Id { get; }
	public string ApplicationName { get; }
	public IReadOnlyList<string> AffectedPaths { get; }

	internal ProcessSnapshot(int id, string applicationName, IEnumerable<string> affectedPaths)
	{
		Id = id;
		ApplicationName = applicationName;
		// ToArray copies the paths, so later changes to the source sequence do not alter the
		// snapshot.
		AffectedPaths = Array.AsReadOnly(affectedPaths.ToArray());
	}
}

public sealed class ProcessShutdownResult
{
	public bool ShutdownRequested { get; }
	public bool Succeeded { get; }
	public int? Win32ErrorCode { get; }
	public string? ErrorMessage { get; }
	public IReadOnlyList<ProcessSnapshot> Processes { get; }
	public IReadOnlyList<ProcessSnapshot> RemainingProcesses { get; }

	internal ProcessShutdownResult(bool shutdownRequested, Exception? error,
		IEnumerable<ProcessSnapshot> processes, IEnumerable<ProcessSnapshot> remainingProcesses)
	{
		// Win32ErrorCode is set only for a Win32Exception; any other exception gives just
		// ErrorMessage.
		var win32Error = error as System.ComponentModel.Win32Exception;

		ShutdownRequested = shutdownRequested;
		Win32ErrorCode = win32Error?.NativeErrorCode;
		ErrorMessage = error?.Message;
		Processes = Array.AsReadOnly(processes.ToArray());
		RemainingProcesses = Array.AsReadOnly(remainingProcesses.ToArray());
		// Both conditions must hold: no exception with one process left still gives false.
		Succeeded = error is null && RemainingProcesses.Count == 0;
	}
}

public static class ProcessPolicyLogger
{
	public static void LogProcesses(Logger logger, string policy, IEnumerable<ProcessSnapshot> processes, LogLevel level)
	{
		foreach (var process in processes)
		{
			Write(logger, level,
				$"Policy={policy}; PID={process.Id}; Application={process.ApplicationName}; " +
				$"AffectedPaths={string.Join(", ", process.AffectedPaths)}");
		}
	}

	public static string LogShutdownResult(Logger logger, string policy, ProcessShutdownResult result, LogLevel failureLevel)
	{
		var message =
			$"Policy={policy}; ShutdownRequested={result.ShutdownRequested}; " +
			$"Succeeded={result.Succeeded}; Win32ErrorCode={result.Win32ErrorCode?.ToString() ?? "none"}; " +
			$"Error={result.ErrorMessage ?? "none"}; RemainingProcesses={result.RemainingProcesses.Count}";

		// On success, the summary and any remaining processes log at Info; otherwise both log at
		// failureLevel. The same text is returned to the caller.
		Write(logger, result.Succeeded ? LogLevel.Info : failureLevel, message);
		LogProcesses(logger, policy + ".Remaining", result.RemainingProcesses,
			result.Succeeded ? LogLevel.Info : failureLevel);

		return message;
	}

	static void Write(Logger logger, LogLevel level, string message)
	{
		switch (level)
		{
			case LogLevel.Warning:
				logger.WriteWarning(LocalText.Update, message);
				break;
			case LogLevel.Error:
				logger.WriteError(LocalText.Update, message, Logger.MakeHelpTopicProperty("processes-running"));
				break;
			// Debug and unknown levels fall through to Info, so they pass Logger's default Info
			// MinLevel.
			default:
				logger.WriteInfo(LocalText.Update, message);
				break;
		}
	}
}
