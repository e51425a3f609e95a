/*
 * Runs the built program to check two command-line options. Without --auto-kill, a live process
 * started from a file that the update replaces makes the run exit with 1 and leaves the process
 * running. With --auto-kill, the process is killed and the file is replaced. --execute starts a
 * given program after a successful update, and the run fails when that program is missing.
 */
using System.Diagnostics;
using Xunit;

namespace Gardatra.Updater.Tests;

public class ProcessAndExecuteTests
{
    [Fact]
    public void ProcessHoldingAnAffectedFileBlocksTheUpdateUnlessAutoKill()
    {
        using TestRepository repo = new();
        repo.AddFile("1.0", "app", "sleeper", "new program").SetChannel("release", "1.0");
        repo.WriteConfig();
        // The sleeper is a copy of /bin/sleep placed in the target folder, so the running
        // process's executable is the same file the package's sleeper entry overwrites.
        File.Copy("/bin/sleep", repo.TargetFile("sleeper"));
        using Process sleeper = Process.Start(repo.TargetFile("sleeper"), "60");
        try
        {
            var blocked = repo.Run();
            Assert.Equal(1, blocked.ExitCode);
            Assert.Contains("Policy=Block; Result=Update blocked because --auto-kill was not specified.", blocked.Output);
            Assert.Contains($"PID={sleeper.Id}", blocked.Output);
            Assert.False(sleeper.HasExited);

            var killed = repo.Run("--auto-kill");
            Assert.True(killed.ExitCode == 0, killed.Output);
            Assert.True(sleeper.WaitForExit(5000));
            Assert.Equal("new program", File.ReadAllText(repo.TargetFile("sleeper")));
        }
        finally
        {
            // If an assertion fails before the updater kills the sleeper, the sleeper is killed
            // here so it does not outlive the test.
            if (!sleeper.HasExited)
                sleeper.Kill();
        }
    }

    [Fact]
    public void ExecuteRunsTheProgramAfterASuccessfulUpdate()
    {
        using TestRepository repo = new();
        repo.AddFile("1.0", "app", "a.txt", "new").SetChannel("release", "1.0");
        repo.WriteConfig();
        string script = Path.Combine(repo.Root, "after.sh");
        File.WriteAllText(script, $"#!/bin/sh\necho done > '{repo.Root}/executed'\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var run = repo.Run("--execute=" + script);
        Assert.True(run.ExitCode == 0, run.Output);
        // The script can finish after the updater has exited, so the test polls for the marker
        // file for up to five seconds (50 waits of 100 ms).
        for (int i = 0; i < 50 && !File.Exists(Path.Combine(repo.Root, "executed")); i++)
            Thread.Sleep(100);
        Assert.True(File.Exists(Path.Combine(repo.Root, "executed")));

        var missing = repo.Run("--execute=" + Path.Combine(repo.Root, "missing.sh"));
        Assert.Equal(1, missing.ExitCode);
        Assert.Contains("Executable does not exist", missing.Output);
    }
}
