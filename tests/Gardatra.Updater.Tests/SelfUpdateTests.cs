/*
 * Runs a copy of the built program whose config points SelfUpdateRepoUrl at an updater channel of
 * version 9.0. The test checks that the copy installs the new updater file into its own folder and
 * announces a restart. It also checks that the SelfUpdate folder is removed afterwards and that
 * a.txt is still updated from the release channel.
 */
using Xunit;

namespace Gardatra.Updater.Tests;

public class SelfUpdateTests
{
    [Fact]
    public void DownloadsItselfMovesInPlaceRestartsAndThenUpdates()
    {
        using TestRepository repo = new();
        repo.AddFile("1.0", "app", "a.txt", "new").SetChannel("release", "1.0");
        repo.AddFile("9.0", "Gardatra.Updater.Console", "Gardatra.Updater.Console.readme", "new updater file").SetChannel("updater", "9.0");

        // a copy of the built program, so that the self-update replaces the copy's files
        string program = repo.CopyProgram();
        string installation = Path.GetDirectoryName(program)!;
        repo.WriteConfig(("SelfUpdateRepoUrl", repo.Url + "/channel-updater.txt"));

        // The copy is started directly, because repo.Run always starts the build output rather
        // than the copy.
        var run = TestRepository.RunProgram(program, repo.Root, new[] { "--config=" + Path.Combine(repo.Root, "updater.config") });

        Assert.True(run.ExitCode == 0, run.Output);
        Assert.Contains("Restarting with the new version", run.Output);
        Assert.Equal("new updater file", File.ReadAllText(Path.Combine(installation, "Gardatra.Updater.Console.readme")));
        Assert.False(Directory.Exists(Path.Combine(installation, "SelfUpdate")));
        Assert.Equal("new", File.ReadAllText(repo.TargetFile("a.txt")));
    }
}
