namespace Gardatra.Updater.Common;

/// <summary>
/// Severity of a log entry, in increasing order: Logger drops entries below its MinLevel.
/// </summary>
public enum LogLevel
{
    Debug,
    Info,
    Warning,
    Error
}
