/*
 * Runs the updater three times against one local repository holding a.txt and checks which log
 * lines reach the console. The three runs use debug level in Hungarian, warning level in English,
 * and then no log settings. a.txt is deleted between runs, so every run has a file to install and
 * a reason to log its install line.
 */
using Xunit;

namespace Gardatra.Updater.Tests;

public class LoggingTests
{
    [Fact]
    public void LogLevelAndLanguageChangeWhatTheConsolePrints()
    {
        using TestRepository repo = new();
        repo.AddFile("1.0", "app", "a.txt", "new").SetChannel("release", "1.0");

        repo.WriteConfig(("LogLevel", "debug"), ("Language", "hu"));
        var debugHungarian = repo.Run();
        Assert.True(debugHungarian.ExitCode == 0, debugHungarian.Output);
        Assert.Contains("[debug] [Frissítések keresése] Frissítési csatorna fájl letöltés", debugHungarian.Output);
        Assert.Contains("[a.txt] Fájl telepítve", debugHungarian.Output);
        Assert.Contains("[Frissítés sikeres!]", debugHungarian.Output);

        File.Delete(repo.TargetFile("a.txt"));
        // Language is not given here, so WriteConfig falls back to en. The run still installs
        // a.txt, but warning level keeps the startup and install lines out of the output.
        repo.WriteConfig(("LogLevel", "warning"));
        var warningEnglish = repo.Run();
        Assert.True(warningEnglish.ExitCode == 0, warningEnglish.Output);
        Assert.True(File.Exists(repo.TargetFile("a.txt")));
        Assert.DoesNotContain("[Startup]", warningEnglish.Output);
        Assert.DoesNotContain("File installed", warningEnglish.Output);
        Assert.Contains("[Update completed!]", warningEnglish.Output);

        File.Delete(repo.TargetFile("a.txt"));
        repo.WriteConfig();
        var infoEnglish = repo.Run();
        Assert.Contains("[info ] [a.txt] File installed", infoEnglish.Output);
        Assert.DoesNotContain("[debug]", infoEnglish.Output);
    }
}
