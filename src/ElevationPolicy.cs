using System;

namespace Gardatra.Updater.Common;

/// <summary>
/// CP-605: Well-known handler callbacks for the update runner's `canElevate` parameter.
/// </summary>
public static class ElevationPolicy
{
    /// <summary>
    /// CP-605: The automatic policy: logs the path list as INFO and always answers with a restart.
    /// </summary>
    public static Func<ElevationRequest, ElevationDecision> CreateAlwaysElevate(Logger logger)
    {
        // The logger is checked at creation, not at every call.
        if (logger == null)
            throw new ArgumentNullException("logger");

        return delegate (ElevationRequest request)
        {
            logger.WriteInfo(LocalText.Update, "Policy=AutoElevate; Phase=" + request.Phase + "; DeniedPaths=" + string.Join(", ", request.DeniedPaths));
            // IsAlreadyElevated and IsElevatedChild are not consulted here.
            return ElevationDecision.Restart;
        };
    }
}
