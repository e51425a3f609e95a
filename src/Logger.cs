using System.Collections.Concurrent;
using System.Reflection;

namespace Gardatra.Updater.Common;

public class LogEntry
{
	/// <summary>
	/// The event's severity level.
	/// </summary>
	public required LogLevel Level { get; set; }

	/// <summary>
	/// When the log event occurred. Default to current time.
	/// </summary>
	public DateTime Timestamp { get; set; } = DateTime.Now;

	/// <summary>
	/// The thread ID that triggered this log event. Defaults to the current thread.
	/// </summary>
	public int ThreadId { get; private set; } = Environment.CurrentManagedThreadId;

	/// <summary>
	/// A general heading or title for the log (e.g., "Update").
	/// </summary>
	public string? Caption { get; set; }

	/// <summary>
	/// The actual message describing the event.
	/// </summary>
	public string? Message { get; set; }

	/// <summary>
	/// Optional key-value pairs for extended logging options, such as progress or debug info.
	/// </summary>
	public Dictionary<string, string> Properties { get; private set; } = [];

	/// <summary>
	/// The out values are meaningful only when this returns true. If the count fails to parse,
	/// number may already hold a parsed value.
	/// </summary>
	public bool TryGetFilePosition(out int number, out int count)
	{
		number = 0;
		count = 0;

		return Properties.TryGetValue(Logger.FileNumberPropertyName, out string? numberValue) &&
				 Properties.TryGetValue(Logger.FileCountPropertyName, out string? countValue) &&
				 int.TryParse(numberValue, out number) &&
				 int.TryParse(countValue, out count);
	}
}

public class Logger
{
	public const string FileNumberPropertyName = "FileNumber";
	public const string FileCountPropertyName = "FileCount";
	public LogLevel MinLevel { get; set; } = LogLevel.Info;


	/// <summary>
	/// Gets the title of the application as read from the assembly.
	/// </summary>
	public string Title { get; private set; }

	/// <summary>
	/// The APP title and version.
	/// </summary>
	public string Prompt => Title + " - " + UpdaterVersion.Current;

	/// <summary>
	/// Used for distingushing the server log from the client log.
	/// </summary>
	public string? CaptionPrefix { get; set; }

	/// <summary>
	/// Incoming 0–100 percentages are mapped onto this range.
	/// </summary>
	public float TotalPercentRangeStart { get; set; } = 0;
	public float TotalPercentRangeEnd { get; set; } = 100;

	public int ErrorCount { get; private set; }
	public int WarningCount { get; private set; }

	/// <summary>
	/// Maps a string value to its corresponding <see cref="LogLevel"/>.
	/// Supports "error", "warning", "info", and "debug".
	/// </summary>
	/// <returns>A <see cref="LogLevel"/>. Defaults to <see cref="LogLevel.Info"/> if unrecognized.</returns>
	public static LogLevel ParseLogLevel(string logLevel)
	{
		// Trimmed and case-insensitive. A null string throws.
		return logLevel.Trim().ToLower() switch
		{
			"debug" => LogLevel.Debug,
			"info" => LogLevel.Info,
			"warning" => LogLevel.Warning,
			"error" => LogLevel.Error,
			_ => LogLevel.Info,
		};
	}

	/// <summary>
	/// Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
	/// </summary>
	public static KeyValuePair<string, string> MakeTotalPercentProperty(float percent) =>
		new("TotalPercent", ((int)Math.Round(percent)).ToString());

	public static KeyValuePair<string, string> MakeTotalPercentProperty(int percent) =>
		new("TotalPercent", percent.ToString());

	public static KeyValuePair<string, string> MakeTotalPercentProperty(int? percent)
	{
		if (percent.HasValue) return MakeTotalPercentProperty(percent.Value);

		// A null value is kept as is and skipped by the rescaling in Write.
		return new("TotalPercent", null);
	}

	public static KeyValuePair<string, string> MakeKindPropertyTaskItem() =>
		new("Kind", "TaskItem");

	/// <summary>
	/// Allows setting custom extra information.
	/// </summary>
	public static KeyValuePair<string, string> MakeTestRepoFileResultProperty(string value) =>
		new("TestRepoFileResult", value);

	public static KeyValuePair<string, string> MakeFileNameProperty(string? fileName) =>
		new("FileName", fileName);

	public static KeyValuePair<string, string>[] MakeFilePositionProperties(int number, int count)
	{
		return
		[
			new KeyValuePair<string, string>(FileNumberPropertyName, number.ToString()),
			new KeyValuePair<string, string>(FileCountPropertyName, count.ToString()),
		];
	}

	/// <summary>
	/// The scope lives in an AsyncLocal, so it follows async continuations of this flow only.
	/// Dispose restores the array this call started from, so scopes must be disposed innermost
	/// first.
	/// </summary>
	public IDisposable BeginScope(params KeyValuePair<string, string>[] properties)
	{
		var outerScopeProperties = mScopeProperties.Value;
		var combinedProperties = new List<KeyValuePair<string, string>>();

		if (outerScopeProperties != null) combinedProperties.AddRange(outerScopeProperties);
		if (properties != null) combinedProperties.AddRange(properties);

		mScopeProperties.Value = combinedProperties.ToArray();

		return new Scope(
			end: () => mScopeProperties.Value = outerScopeProperties);
	}

	public static KeyValuePair<string, string> MakeHelpTopicProperty(string helpTopic) =>
		new("HelpTopic", helpTopic);


	readonly AsyncLocal<KeyValuePair<string, string>[]?> mScopeProperties = new();


	public Logger()
	{
		// GetExecutingAssembly returns the assembly containing Logger, so Title comes from this
		// library. It is empty if the attribute is absent.
		var assembly = System.Reflection.Assembly.GetExecutingAssembly();

		MinLevel = LogLevel.Info;
		Title = assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title ?? string.Empty;

		ErrorCount = 0;
		WarningCount = 0;
		mEntryProcessors = [];
		mConsoleQueue = [];
		mFileQueue = [];
		mConsoleQueueLock = new();
		mFileQueueLock = new();
		mStartTime = DateTime.Now;
	}



	/// <summary>
	/// Resets error/warning counters
	/// </summary>
	public void ResetCounters()
	{
		ErrorCount = 0;
		WarningCount = 0;
	}

	/// <summary>
	/// Adds a custom log entry processor to the logger's pipeline.
	/// </summary>
	public void AddEntryProcessor(Action<LogEntry> action)
	{
		if (action is null)
			throw new ArgumentNullException(nameof(action));

		lock (mEntryProcessors)
			mEntryProcessors.Add(action);
	}

	/// <summary>
	/// Removes a log entry processor from the logger's pipeline.
	/// </summary>
	public void RemoveEntryProcessor(Action<LogEntry> action)
	{
		lock (mEntryProcessors)
			mEntryProcessors.Remove(action);
	}

	/// <summary>
	/// Logs a write with the specific <see cref="LogLevel"/>.
	/// </summary>
	public void Write(LogLevel level, string caption, string message, params KeyValuePair<string, string>[]? properties)
	{
		if (level < MinLevel)
			return;

		var entry = new LogEntry { Level = level, Caption = caption, Message = message };
		if (properties != null)
		{
			// A duplicate or null key in properties throws here.
			foreach (var property in properties)
				entry.Properties.Add(property.Key, property.Value);
		}

		Write(entry);
	}

	/// <summary>
	/// Logs a write at the <see cref="LogLevel.Debug"/> level.
	/// </summary>
	public void WriteDebug(string caption, string message, params KeyValuePair<string, string>[]? properties)
		=> Write(LogLevel.Debug, caption, message, properties);

	/// <summary>
	/// Logs a write at the <see cref="LogLevel.Info"/> level.
	/// </summary>
	public void WriteInfo(string caption, string message, params KeyValuePair<string, string>[]? properties)
		=> Write(LogLevel.Info, caption, message, properties);

	/// <summary>
	/// Logs a write at the <see cref="LogLevel.Warning"/> level.
	/// </summary>
	public void WriteWarning(string caption, string message, params KeyValuePair<string, string>[]? properties)
	{
		// Counters count calls even when the level is below MinLevel and nothing is written.
		WarningCount++;
		Write(LogLevel.Warning, caption, message, properties);
	}

	/// <summary>
	/// Logs a write at the <see cref="LogLevel.Error"/> level.
	/// </summary>
	public void WriteError(string caption, string message, params KeyValuePair<string, string>[]? properties)
	{
		ErrorCount++;
		Write(LogLevel.Error, caption, message, properties);
	}

	/// <summary>
	/// Logs an already constructed <see cref="LogEntry"/>.
	/// </summary>
	public void Write(LogEntry entry)
	{
		// Scope properties only fill keys the entry lacks, so the entry's own values win. Inner
		// scope values come later in the array and overwrite outer ones with the same key.
		var scopeProperties = mScopeProperties.Value;
		if (scopeProperties != null)
		{
			var existingKeys = new HashSet<string>(entry.Properties.Keys);
			foreach (var prop in scopeProperties)
			{
				if (!existingKeys.Contains(prop.Key))
					entry.Properties[prop.Key] = prop.Value;
			}
		}

		// This method mutates the entry. Passing the same entry through again adds the prefix
		// again and rescales TotalPercent a second time.
		if (entry.Caption != null && !string.IsNullOrEmpty(CaptionPrefix))
			entry.Caption = CaptionPrefix + entry.Caption;

		// Rescales a 0–100 progress value into TotalPercentRangeStart..End. For example, with a
		// range of 50..100, a reported 40 becomes 50 + 0.40 × 50 = 70. A null or non-numeric value
		// is left unchanged.
		if (entry.Properties.TryGetValue("TotalPercent", out string? totalPercentValue) && totalPercentValue != null &&
				int.TryParse(totalPercentValue, out int clientPercent))
		{
			var newPercent = TotalPercentRangeStart + clientPercent / 100f *
				(TotalPercentRangeEnd - TotalPercentRangeStart);
			entry.Properties["TotalPercent"] = ((int)Math.Round(newPercent)).ToString();
		}

		// Processors run under the lock, on the calling thread, in the order they were added. A
		// processor that adds or removes processors during this loop makes the enumeration throw.
		lock (mEntryProcessors)
		{
			foreach (var action in mEntryProcessors)
				action(entry);
		}
	}

	/// <summary>
	/// Sends a <see cref="LogEntry"/> to the Debug.
	/// </summary>
	/// <param name="entry">The log entry to send to the debug output.</param>
	public void SendToDebug(LogEntry entry)
	{
		if (entry is null)
			throw new ArgumentNullException(nameof(entry));

		if (entry.Caption is null)
			return;
	}

	/// <summary>
	/// Sends a <see cref="LogEntry"/> to the console.
	/// </summary>
	public void SendToConsole(LogEntry entry)
	{
		if (entry is null)
			throw new ArgumentNullException(nameof(entry));

		// The console skips captionless entries. The file still accepts them if they have a
		// message.
		if (entry.Caption is null)
			return;

		// Any caller may drain the queue, so one thread can print entries queued by others. The
		// lock keeps output from different threads from interleaving.
		mConsoleQueue.Enqueue(entry);

		lock (mConsoleQueueLock)
		{
			while (mConsoleQueue.TryDequeue(out var e))
				WriteEntryToConsole(e);
		}
	}

	/// <summary>
	/// Sends a <see cref="LogEntry"/> to a specified log file.
	/// </summary>
	public void SendToFile(LogEntry entry, string filePath)
	{
		if (entry is null)
			throw new ArgumentNullException(nameof(entry));

		if (filePath is null)
			throw new ArgumentNullException(nameof(filePath));

		if (entry.Caption is null && entry.Message is null)
			return;

		mFileQueue.Enqueue(entry);

		lock (mFileQueueLock)
		{
			// Every queued entry is written to this call's filePath, including entries queued by
			// calls that gave another path.
			while (mFileQueue.TryDequeue(out var e))
				WriteEntryToFile(e, filePath);
		}
	}

	/// <summary>
	/// Allows up to six attempts with 100 ms pauses between them, about 0.5 s at most. After that
	/// the entry is dropped and no exception escapes.
	/// </summary>
	void WriteEntryToFile(LogEntry entry, string filePath)
	{
		var retry = false;
		var tries = 0;

		do
		{
			try
			{
				File.AppendAllText(filePath,
					$"[{entry.Timestamp:yyyy-MM-dd HH:mm:ss.fff}] [{FormatLevel(entry.Level)}] [{entry.Caption}] {entry.Message}\n");
				retry = false;
			}
			catch
			{
				retry = true;
				tries += 1;
				if (tries > 5) break;
				Thread.Sleep(100);
			}
		}
		while (retry);
	}

	/// <summary>
	/// Every label is five characters wide so columns line up.
	/// </summary>
	string FormatLevel(LogLevel level)
	{
		return level switch
		{
			LogLevel.Debug => "debug",
			LogLevel.Info => "info ",
			LogLevel.Warning => "warn ",
			LogLevel.Error => "error",
			_ => "unkn "
		};
	}

	void WriteEntryToConsole(LogEntry entry)
	{
		// The message text uses the console's starting colour, which is also what is left set
		// afterwards.
		var defaultColor = Console.ForegroundColor;
		var messageColor = ConsoleColor.White;

		switch (entry.Level)
		{
			case LogLevel.Debug:
				messageColor = ConsoleColor.DarkGray;
				break;
			case LogLevel.Info:
				messageColor = ConsoleColor.Gray;
				break;
			case LogLevel.Warning:
				messageColor = ConsoleColor.Yellow;
				break;
			case LogLevel.Error:
				messageColor = ConsoleColor.Red;
				break;
		}

		// Seconds since this Logger was created, right-aligned in 8 characters, e.g. 3.5 s prints
		// as "[    3.50]".
		var elapsedSeconds = (entry.Timestamp - mStartTime).TotalSeconds;
		Console.ForegroundColor = ConsoleColor.DarkGray;
		Console.Write($"[{elapsedSeconds,8:F2}]");

		Console.ForegroundColor = ConsoleColor.DarkGray;
		Console.Write(" [");
		Console.ForegroundColor = messageColor;
		Console.Write(FormatLevel(entry.Level));
		Console.ForegroundColor = ConsoleColor.DarkGray;
		Console.Write("]");

		Console.ForegroundColor = ConsoleColor.DarkGray;
		Console.Write(" [");
		Console.ForegroundColor = ConsoleColor.Gray;
		Console.Write(entry.Caption);
		Console.ForegroundColor = ConsoleColor.DarkGray;
		Console.Write("]");

		Console.ForegroundColor = defaultColor;
		Console.WriteLine(" " + entry.Message);
	}

	sealed class Scope(Action end) : IDisposable
	{
		Action? mEnd = end;

		/// <summary>
		/// Clearing the callback makes a second Dispose do nothing.
		/// </summary>
		public void Dispose()
		{
			mEnd?.Invoke();
			mEnd = null;
		}
	}


	readonly List<Action<LogEntry>> mEntryProcessors;
	readonly ConcurrentQueue<LogEntry> mConsoleQueue;
	readonly ConcurrentQueue<LogEntry> mFileQueue;
	readonly object mConsoleQueueLock;
	readonly object mFileQueueLock;
	readonly DateTime mStartTime;
}
