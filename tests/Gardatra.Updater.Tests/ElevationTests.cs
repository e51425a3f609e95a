/*
 * Runs the updater console as a process that cannot write to the target directory. From its output
 * the test checks that it logs the denied path and starts an elevated child with --elevated. That
 * child, already elevated, cannot write either, so the run ends with exit code 1 and a.txt absent.
 */
using Xunit;

namespace Gardatra.Updater.Tests;

public class ElevationTests
{
    private const string User = "gardatra-test";

    [Fact]
    public void AccessDeniedRunHandsOverToAnElevatedChildThatReportsItCannotWriteEither()
    {
        using TestRepository repo = new();
        repo.AddFile("1.0", "app", "a.txt", "new").SetChannel("release", "1.0");
        string temp = Path.Combine(repo.Root, "temp");
        Directory.CreateDirectory(temp);
        repo.WriteConfig();
        string program = Path.Combine(AppContext.BaseDirectory, "Gardatra.Updater.Console");
        string[] arguments = { "--config=" + Path.Combine(repo.Root, "updater.config") };

        (int ExitCode, string Output) run;
        if (Environment.UserName == "root")
        {
            // root is never denied: run as a throwaway user, for whom the target is read-only
            TestRepository.RunProgram("useradd", repo.Root, new[] { "--system", "--no-create-home", User });
            try
            {
                // 0b111_101_101 is rwxr-xr-x, so the throwaway user can read and enter the root
                // but not write there, while temp gets rwxrwxrwx so that user can write in it.
                File.SetUnixFileMode(repo.Root, (UnixFileMode)0b111_101_101);
                File.SetUnixFileMode(temp, (UnixFileMode)0b111_111_111);
                // a copy in the test's folder, which the user can reach wherever the build lies
                run = TestRepository.RunProgram("runuser", repo.Root, new[] { "-u", User, "--", repo.CopyProgram() }.Concat(arguments));
            }
            finally
            {
                TestRepository.RunProgram("userdel", repo.Root, new[] { User });
            }
        }
        else
        {
            // For a non-root user, r-xr-xr-x makes the target read-only; after the run, rwxr-xr-x
            // gives the owner write access again.
            File.SetUnixFileMode(repo.TargetDirectory, (UnixFileMode)0b101_101_101);
            run = TestRepository.RunProgram(program, repo.Root, arguments);
            File.SetUnixFileMode(repo.TargetDirectory, (UnixFileMode)0b111_101_101);
        }

        Assert.Equal(1, run.ExitCode);
        Assert.Contains("Policy=AutoElevate; Phase=PreFlight; DeniedPaths=" + repo.TargetDirectory, run.Output);
        Assert.Contains("Arguments=--elevated", run.Output);
        Assert.Contains("The elevated update has started", run.Output);
        Assert.Contains("The update already runs elevated", run.Output);
        Assert.False(File.Exists(repo.TargetFile("a.txt")));
    }
}
