using System.Collections.Generic;

namespace Gardatra.Updater.Common;

/// <summary>
/// A hook that a caller of the library hands to UpdateWorkerClient.ContainerUpdate: prepared with
/// the repo files, stopped before files change and started again at shutdown.
/// </summary>
public interface IContainerUpdate
{
    bool Prepare(List<RepoFile> repoFiles, bool programFilesChange, bool forcedUpdate, bool dryRun);

    bool StopNeeded { get; }

    bool Stop();

    void Start();
}
