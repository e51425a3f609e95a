/*
 * Runs the updater console end to end against a TestRepository, which builds versioned packages
 * and channels, writes a config and returns each run's exit code and output. Each test then checks
 * the files in the target directory and the log text. The tests cover a first install followed by
 * a no-op run and an update, the per-file update modes and --force, and archiving of replaced
 * files. They also cover removal of unlisted files with --dry-run first, and a configured package
 * that the channel's version does not publish.
 */
using System.IO.Compression;
using Xunit;

namespace Gardatra.Updater.Tests;

public class ClientUpdateTests
{
    [Fact]
    public void InstallsThenSkipsThenUpdatesAChangedFile()
    {
        using TestRepository repo = new();
        repo.AddFile("1.0", "app", "a.txt", "one").AddFile("1.0", "app", "b.txt", "bee", targetDir: "sub")
            .AddFile("1.0", "app", "c.txt", "sea").AddFile("1.0", "app", "d.txt", "dee").SetChannel("release", "1.0");
        // ThreadsCount is set to 3, below the four files of version 1.0.
        repo.WriteConfig(("ThreadsCount", "3"));

        var first = repo.Run();
        Assert.True(first.ExitCode == 0, first.Output);
        // Splitting on the message gives one more piece than there are occurrences, so four
        // installs give five pieces and a count of 4.
        Assert.Equal(4, first.Output.Split("File installed").Length - 1);
        Assert.Equal("bee", File.ReadAllText(repo.TargetFile("sub/b.txt")));
        Assert.Equal("dee", File.ReadAllText(repo.TargetFile("d.txt")));

        // The channel still points at 1.0 and nothing changed locally, so the second run must
        // report that nothing needs updating.
        var second = repo.Run();
        Assert.True(second.ExitCode == 0, second.Output);
        Assert.Contains("Nothing to update!", second.Output);

        // Version 2.0 gives a.txt new content and keeps b.txt's content, so only a.txt may be
        // logged as updated.
        repo.AddFile("2.0", "app", "a.txt", "two!").AddFile("2.0", "app", "b.txt", "bee", targetDir: "sub").SetChannel("release", "2.0");
        var third = repo.Run();
        Assert.True(third.ExitCode == 0, third.Output);
        Assert.Contains("[a.txt] File updated", third.Output);
        Assert.DoesNotContain("b.txt] File updated", third.Output);
        Assert.Equal("two!", File.ReadAllText(repo.TargetFile("a.txt")));
    }

    [Fact]
    public void UpdateModesAndForcedUpdate()
    {
        using TestRepository repo = new();
        // The fifth argument is the update mode of each of the first three files; plain.txt has
        // none.
        repo.AddFile("1.0", "app", "exists.txt", "e", "EXISTS").AddFile("1.0", "app", "notexist.txt", "new", "NOTEXIST")
            .AddFile("1.0", "app", "delete.txt", "d", "DELETE").AddFile("1.0", "app", "plain.txt", "p").SetChannel("release", "1.0");
        repo.WriteConfig();
        // Before the first run, notexist.txt and delete.txt already exist locally while exists.txt
        // does not.
        File.WriteAllText(repo.TargetFile("notexist.txt"), "local");
        File.WriteAllText(repo.TargetFile("delete.txt"), "old");

        var run = repo.Run();
        Assert.True(run.ExitCode == 0, run.Output);
        // The asserts expect these results: an EXISTS file that is missing is not installed, a
        // NOTEXIST file keeps its local content, a DELETE file is removed, and a file without a
        // mode is installed.
        Assert.False(File.Exists(repo.TargetFile("exists.txt")));
        Assert.Equal("local", File.ReadAllText(repo.TargetFile("notexist.txt")));
        Assert.False(File.Exists(repo.TargetFile("delete.txt")));
        Assert.Equal("p", File.ReadAllText(repo.TargetFile("plain.txt")));

        // With --on-demand-install the EXISTS file is installed even though it was absent.
        var onDemand = repo.Run("--on-demand-install");
        Assert.True(onDemand.ExitCode == 0, onDemand.Output);
        Assert.Equal("e", File.ReadAllText(repo.TargetFile("exists.txt")));

        // With --force, exists.txt and plain.txt are logged as updated, while the NOTEXIST and
        // DELETE outcomes stay as before.
        var forced = repo.Run("--force");
        Assert.True(forced.ExitCode == 0, forced.Output);
        Assert.Contains("[exists.txt] File updated", forced.Output);
        Assert.Contains("[plain.txt] File updated", forced.Output);
        Assert.Equal("local", File.ReadAllText(repo.TargetFile("notexist.txt")));
        Assert.False(File.Exists(repo.TargetFile("delete.txt")));
    }

    [Fact]
    public void ReplacedFilesAreArchivedAndOnlyArchivesCountKept()
    {
        using TestRepository repo = new();
        repo.AddFile("1.0", "app", "a.txt", "new").SetChannel("release", "1.0");
        repo.WriteConfig(("ArchivesCount", "2"));
        File.WriteAllText(repo.TargetFile("a.txt"), "old content");
        // Two older archives exist already. With ArchivesCount 2 the run's new archive pushes out
        // the 2000 one, so the names sorted ascending leave 2001 first and the new archive second.
        File.WriteAllText(repo.TargetFile("Archive-20000101000000.zip"), "");
        File.WriteAllText(repo.TargetFile("Archive-20010101000000.zip"), "");

        var run = repo.Run();

        Assert.True(run.ExitCode == 0, run.Output);
        string[] archives = Directory.GetFiles(repo.TargetDirectory, "Archive-*").Select(Path.GetFileName).Order().ToArray()!;
        Assert.Equal(2, archives.Length);
        Assert.Equal("Archive-20010101000000.zip", archives[0]);
        using ZipArchive zip = ZipFile.OpenRead(repo.TargetFile(archives[1]));
        using (StreamReader reader = new(zip.GetEntry("a.txt")!.Open()))
            Assert.Equal("old content", reader.ReadToEnd());
        using (StreamReader reader = new(zip.GetEntry("Gardatra.Updater.Archive.log")!.Open()))
            Assert.Contains("File updated", reader.ReadToEnd());
        Assert.Equal("new", File.ReadAllText(repo.TargetFile("a.txt")));
    }

    [Fact]
    public void UnlistedFilesAreRemovedButNotTheUpdatersOwnAndDryRunChangesNothing()
    {
        using TestRepository repo = new();
        repo.AddFile("1.0", "app", "a.txt", "new", removeUnlistedFiles: true).SetChannel("release", "1.0");
        repo.WriteConfig();
        File.WriteAllText(repo.TargetFile("a.txt"), "old content");
        // The updater's own dll, an existing archive and a file in SelfUpdate sit beside
        // stale.txt; only stale.txt is expected to be removed.
        Directory.CreateDirectory(repo.TargetFile("SelfUpdate"));
        foreach (string file in new[] { "stale.txt", "Gardatra.Updater.Console.dll", "Archive-20000101000000.zip", "SelfUpdate/x.dll" })
            File.WriteAllText(repo.TargetFile(file), "keep?");

        // The dry run only logs what it would update and remove; the asserts after it check that
        // both files are untouched.
        var dryRun = repo.Run("--dry-run");
        Assert.True(dryRun.ExitCode == 0, dryRun.Output);
        Assert.Contains("Would update: " + repo.TargetFile("a.txt"), dryRun.Output);
        Assert.Contains("Would remove: " + repo.TargetFile("stale.txt"), dryRun.Output);
        Assert.Equal("old content", File.ReadAllText(repo.TargetFile("a.txt")));
        Assert.True(File.Exists(repo.TargetFile("stale.txt")));

        var run = repo.Run();
        Assert.True(run.ExitCode == 0, run.Output);
        Assert.Equal("new", File.ReadAllText(repo.TargetFile("a.txt")));
        Assert.False(File.Exists(repo.TargetFile("stale.txt")));
        Assert.True(File.Exists(repo.TargetFile("Gardatra.Updater.Console.dll")));
        Assert.True(File.Exists(repo.TargetFile("Archive-20000101000000.zip")));
        Assert.True(File.Exists(repo.TargetFile("SelfUpdate/x.dll")));
    }

    [Fact]
    public void PackageTheVersionDoesNotPublishTouchesNothing()
    {
        using TestRepository repo = new();
        repo.AddFile("1.0", "app", "a.txt", "new").SetChannel("release", "1.0");
        // Packages names a second package, other, which version 1.0 does not publish, so the run
        // must fail with exit code 1 before a.txt is installed.
        repo.WriteConfig(("Packages", "[\"app\",\"other\"]"));

        var run = repo.Run();

        Assert.Equal(1, run.ExitCode);
        Assert.Contains("Error! Version '1.0' does not publish the following packages: other", run.Output);
        Assert.False(File.Exists(repo.TargetFile("a.txt")));
    }
}
