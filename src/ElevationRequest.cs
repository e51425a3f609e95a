using System;
using System.Collections.Generic;
using System.Linq;

namespace Gardatra.Updater.Common;

/// <summary>
/// CP-605: Information about a failed writability probe, handed over to the `canElevate` callback.
/// </summary>
public sealed class ElevationRequest
{
    /// <summary>
    /// The paths the running process was denied write access to - the target
    /// directory, the temp (cache) directory and the affected files as applicable.
    /// </summary>
    public IReadOnlyList<string> DeniedPaths { get; }

    /// <summary>
    /// A fixed (non localized) technical phase identifier.
    /// </summary>
    public string Phase { get; }

    /// <summary>
    /// The running updater already has Administrator privileges and STILL could not write -
    /// the elevated retry would fail too.
    /// </summary>
    public bool IsAlreadyElevated { get; }

    /// <summary>
    /// This process is itself an elevated child spawned by <see cref="ElevationManager.TryStartElevated"/> -
    /// there is no further retry now (infinite loop guard).
    /// </summary>
    public bool IsElevatedChild { get; }

    /// <summary>
    /// Null paths throw. An empty list is accepted. The phase is stored unchecked.
    /// </summary>
    public ElevationRequest(IEnumerable<string> deniedPaths, string phase, bool isAlreadyElevated, bool isElevatedChild)
    {
        if (deniedPaths == null)
            throw new ArgumentNullException("deniedPaths");

        // Copied into an array, so later changes to the source sequence are not visible here.
        DeniedPaths = Array.AsReadOnly(deniedPaths.ToArray());
        Phase = phase;
        IsAlreadyElevated = isAlreadyElevated;
        IsElevatedChild = isElevatedChild;
    }
}
