namespace Gardatra.Updater.Common;

/// <summary>
/// CP-605: The answer of the `canElevate` callback; the default value declines the elevation.
/// </summary>
public enum ElevationDecision
{
    Cancel,
    Restart
}
