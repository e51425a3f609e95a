namespace Gardatra.Updater.Common;

public static class ProcessKillPolicy
{
	/// <summary>
	/// Logs the processes that the client found and will check.
	/// It will either request the user to close the processes,
	/// kill them, abort, or continue.
	/// </summary>
	public static Func<ProcessManager, bool> CreateBlockUnlessAutoKill(Logger logger, bool autoKill)
	{
		if (logger is null)
			throw new ArgumentNullException(nameof(logger));

		// True lets the update proceed and false blocks it.
		return processManager =>
		{
			// Without autoKill the update is always blocked, even when ProcessesToWait is empty.
			if (!autoKill)
			{
				ProcessPolicyLogger.LogProcesses(logger, "Block", processManager.ProcessesToWait, LogLevel.Error);
				logger.WriteError(LocalText.Update,
					"Policy=Block; Result=Update blocked because --auto-kill was not specified.",
					Logger.MakeHelpTopicProperty("processes-running"));
				return false;
			}

			ProcessPolicyLogger.LogProcesses(logger, "AutoKill", processManager.ProcessesToWait, LogLevel.Info);
			var result = processManager.Shutdown();
			ProcessPolicyLogger.LogShutdownResult(logger, "AutoKill", result, LogLevel.Error);
			return result.Succeeded;
		};
	}
}
