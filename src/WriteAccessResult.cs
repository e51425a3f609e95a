namespace Gardatra.Updater.Common;

/// <summary>
/// CP-605: The outcome of a writability probe of ElevationManager.
/// </summary>
public enum WriteAccessResult
{
    Writable,
    Missing,
    ReadOnly,
    AccessDenied,
    Locked
}
