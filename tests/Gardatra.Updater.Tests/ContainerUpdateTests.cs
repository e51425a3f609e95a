/*
 * Runs an UpdateWorkerClientHttp in-process with a RecordingContainer as its container hook and
 * checks the order of the Prepare, Stop and Start calls. Stop and Start each record whether a.txt
 * exists yet, which shows whether the files were written between them.
 */
using Gardatra.Updater.Common;
using Xunit;

namespace Gardatra.Updater.Tests;

public class ContainerUpdateTests
{
    /// <summary>
    /// Prepare returns the fixed prepareResult, so a test can make the worker decline the update.
    /// </summary>
    private sealed class RecordingContainer(string watchedFile, bool prepareResult) : IContainerUpdate
    {
        public List<string> Calls { get; } = new();
        public bool StopNeeded => true;

        public bool Prepare(List<RepoFile> repoFiles, bool programFilesChange, bool forcedUpdate, bool dryRun)
        {
            Calls.Add($"Prepare {string.Join(",", repoFiles.Select(f => f.FileName))} change={programFilesChange} dryRun={dryRun}");
            return prepareResult;
        }

        public bool Stop()
        {
            Calls.Add("Stop written=" + File.Exists(watchedFile));
            return true;
        }

        public void Start() => Calls.Add("Start written=" + File.Exists(watchedFile));
    }

    private static (RecordingContainer Container, UpdateWorkerClient Worker) Run(TestRepository repo, bool prepareResult, bool dryRun)
    {
        RecordingContainer container = new(repo.TargetFile("a.txt"), prepareResult);
        UpdateWorkerClientHttp worker = new(new Logger(), null!, false, 0, 1, "release", new List<string> { "app" }, null!, null!,
            repo.TargetDirectory, repo.TargetDirectory, repo.TempDirectory, repo.Url, null!)
        { ContainerUpdate = container, DryRun = dryRun };
        worker.Run(false, false, false);
        return (container, worker);
    }

    [Fact]
    public void ContainerIsStoppedBeforeFilesChangeAndStartedAtShutdown()
    {
        using TestRepository repo = new();
        repo.AddFile("1.0", "app", "a.txt", "new").SetChannel("release", "1.0");

        // A dry run and a Prepare that returns false both end after Prepare, and the declined run
        // leaves a.txt unwritten. Only the third run calls Stop before a.txt is written and Start
        // after it.
        var dryRun = Run(repo, true, true);
        Assert.Equal(new[] { "Prepare a.txt change=True dryRun=True" }, dryRun.Container.Calls);

        var declined = Run(repo, false, false);
        Assert.Equal(new[] { "Prepare a.txt change=True dryRun=False" }, declined.Container.Calls);
        Assert.False(File.Exists(repo.TargetFile("a.txt")));

        var run = Run(repo, true, false);
        Assert.True(run.Worker.Succeeded);
        Assert.Equal(new[] { "Prepare a.txt change=True dryRun=False", "Stop written=False", "Start written=True" }, run.Container.Calls);
    }
}
