/*
 * Runs the updater with configs and arguments that must stop it before any update work and make it
 * exit with 1. The cases are several invalid settings at once, an SQL connection string without a
 * repository URL, a missing --config file and an unknown argument. The first case expects every
 * invalid setting to be reported in a single run with no [Startup] line. One passing case shows
 * that a pinned Version works without a channel.
 */
using Xunit;

namespace Gardatra.Updater.Tests;

public class StartTests
{
    [Fact]
    public void InvalidSettingsAreReportedAndNothingRuns()
    {
        using TestRepository repo = new();
        repo.WriteConfig(("Packages", "[]"), ("ThreadsCount", "33"), ("RepoUrl", "ftp://127.0.0.1/repo"), ("Channel", ""), ("TargetDirectory", ""));

        var run = repo.Run();

        Assert.Equal(1, run.ExitCode);
        Assert.Contains("Error! No updateable components specified (Packages)!", run.Output);
        Assert.Contains("Error! The ThreadsCount value is invalid", run.Output);
        Assert.Contains("HTTP(S) source - The source URL is invalid!", run.Output);
        Assert.Contains("Error! The update channel (Channel) is required!", run.Output);
        Assert.Contains("Directory path is mandatory: TargetDirectory!", run.Output);
        Assert.DoesNotContain("[Startup]", run.Output);
    }

    [Fact]
    public void PinnedVersionNeedsNoChannelAndServerModeNeedsTheRepoUrl()
    {
        using TestRepository repo = new();
        repo.AddFile("1.0", "app", "a.txt", "one");
        repo.WriteConfig(("Channel", ""), ("Version", "1.0"));
        var pinned = repo.Run();
        Assert.True(pinned.ExitCode == 0, pinned.Output);
        Assert.Equal("one", File.ReadAllText(repo.TargetFile("a.txt")));

        // WriteConfig starts again from its defaults, so this run has Channel release and no
        // Version. Only the empty RepoUrl and the connection string differ from the defaults.
        repo.WriteConfig(("RepoUrl", ""), ("RepoConnectionString", "Data Source=127.0.0.1,1;Initial Catalog=Updater;User ID=updater"));
        var server = repo.Run();
        Assert.Equal(1, server.ExitCode);
        Assert.Contains("The repository URL must also be specified when using an SQL source.", server.Output);
    }

    [Fact]
    public void ArgumentErrorsExitWithOne()
    {
        using TestRepository repo = new();
        // The config sets Language to hu, so the unknown-argument error is expected in Hungarian.
        // The missing-config run cannot read that setting, and its error is expected in English.
        repo.WriteConfig(("Language", "hu"));


        var missing = TestRepository.RunProgram(Path.Combine(AppContext.BaseDirectory, "Gardatra.Updater.Console"), repo.Root, new[] { "--config=" + Path.Combine(repo.Root, "missing.config") });
        Assert.Equal(1, missing.ExitCode);
        Assert.Contains("Error! The configuration file given with --config was not found", missing.Output);

        var unknown = repo.Run("--no-such-option");
        Assert.Equal(1, unknown.ExitCode);
        Assert.Contains("Hiba! Ismeretlen argumentum: --no-such-option", unknown.Output);
    }
}
