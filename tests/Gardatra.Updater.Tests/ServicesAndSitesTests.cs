/*
 * Exercises the updater's Windows services and IIS sites handling by copying the sc.exe and
 * appcmd.exe files from stubs/System32 into the run's working folder. Each test writes a state
 * text, passes its path through an environment variable, runs the program, and reads back the call
 * log found next to that state file. GARDATRA_STUB_WATCH names the target a.txt, which lets
 * AssertOrder tell whether a stop or start came before or after the install.
 */
using Xunit;

namespace Gardatra.Updater.Tests;

/// <summary>
/// The Windows services and IIS sites jobs, run by the built program against the stand-ins in
/// stubs/System32 (sc.exe, inetsrv/appcmd.exe), which it finds relative to its working directory.
/// </summary>
public class ServicesAndSitesTests
{
    /// <summary>
    /// Walks up from the test output folder to the first folder that contains stubs/System32, so
    /// the tests work at any build output depth. It throws once the walk passes the file system
    /// root without a match.
    /// </summary>
    private static string FindStubs()
    {
        for (DirectoryInfo? dir = new(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, "stubs", "System32")))
                return Path.Combine(dir.FullName, "stubs");
        throw new DirectoryNotFoundException("stubs/System32 was not found above " + AppContext.BaseDirectory);
    }

    /// <summary>
    /// Writes the stand-in's state, runs the program in Root/work (holding a copy of the stand-ins
    /// unless told otherwise) and returns its exit code, output and the stand-in's call log.
    /// </summary>
    private static (int ExitCode, string Output, List<string> Calls) Run(TestRepository repo, string stateVariable, string state, bool withStandIns = true)
    {
        string work = Path.Combine(repo.Root, "work");
        Directory.CreateDirectory(work);
        string stubs = FindStubs();
        if (withStandIns)
            foreach (string file in Directory.GetFiles(Path.Combine(stubs, "System32"), "*", SearchOption.AllDirectories))
            {
                // Paths are kept relative to stubs, so stubs/System32/inetsrv/appcmd.exe is copied
                // to work/System32/inetsrv/appcmd.exe.
                string copy = Path.Combine(work, Path.GetRelativePath(stubs, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(file, copy, true);
            }

        string stateFile = Path.Combine(repo.Root, "state.txt");
        File.WriteAllText(stateFile, state);
        // The log left by an earlier run in the same repository is deleted, so Calls holds only
        // this run's calls; a missing log gives an empty list.
        File.Delete(stateFile + ".log");
        var environment = new Dictionary<string, string> { [stateVariable] = stateFile, ["GARDATRA_STUB_WATCH"] = repo.TargetFile("a.txt") };
        var (exitCode, output) = TestRepository.RunProgram(Path.Combine(AppContext.BaseDirectory, "Gardatra.Updater.Console"), work,
            new[] { "--config=" + Path.Combine(repo.Root, "updater.config") }, environment);
        List<string> calls = File.Exists(stateFile + ".log") ? File.ReadAllLines(stateFile + ".log").ToList() : new();
        // The state file's content after the run is appended to the output. Assertions such as
        // svc1 RUNNING therefore check what the state holds after the run, and a failed assertion
        // message shows it.
        return (exitCode, output + "\nstate:\n" + (File.Exists(stateFile) ? File.ReadAllText(stateFile) : ""), calls);
    }

    private static TestRepository NewRepository(string key, string value)
    {
        TestRepository repo = new();
        repo.AddFile("1.0", "app", "a.txt", "one").SetChannel("release", "1.0");
        repo.WriteConfig((key, value));
        return repo;
    }

    /// <summary>
    /// The calls happened in this order; "watch=absent" means before a.txt was written, "present" after.
    /// </summary>
    private static void AssertOrder(List<string> calls, params string[] expected)
    {
        // IndexOf takes each expected call's first position. The check passes only if every
        // expected call is present and the positions never decrease: for example, 0, 2 passes,
        // while 2, 0 or any -1 fails.
        List<int> positions = expected.Select(e => calls.IndexOf(e)).ToList();
        Assert.True(positions.All(p => p >= 0) && positions.SequenceEqual(positions.Order()),
            "expected in order: " + string.Join(" | ", expected) + "\ncalls:\n" + string.Join("\n", calls));
    }

    [Fact]
    public void WindowsServices_RunningServiceIsStoppedForTheUpdate_UnknownOneIsAWarning()
    {
        using TestRepository repo = NewRepository("WindowsServices", "[\"svc1\",\"svc2\"]");

        var run = Run(repo, "GARDATRA_SC_STATE", "svc1 RUNNING\n");

        Assert.True(run.ExitCode == 0, run.Output);
        Assert.Equal("one", File.ReadAllText(repo.TargetFile("a.txt")));
        AssertOrder(run.Calls, "stop svc1 watch=absent", "start svc1 watch=present");
        Assert.Contains("svc1 RUNNING", run.Output);
        Assert.Contains("[warn ] [Windows services] Windows service (svc2) does not exist", run.Output);
        Assert.DoesNotContain("[error]", run.Output);
    }

    [Fact]
    public void WindowsServices_DeniedServiceStopsTheRunBeforeAnythingIsStopped()
    {
        using TestRepository repo = NewRepository("WindowsServices", "[\"svc1\",\"svc3\"]");

        // svc3 is denied and listed after the running svc1, yet the test expects no stop call at
        // all. The services are therefore all checked before any of them is stopped.
        var run = Run(repo, "GARDATRA_SC_STATE", "svc1 RUNNING\nsvc3 DENIED\n");

        // Tests run as root, so the elevation handover reports that the run is elevated already.
        Assert.True(run.ExitCode != 0, run.Output);
        Assert.Contains("Handling the Windows services requires elevated", run.Output);
        Assert.Contains("Service: svc3", run.Output);
        Assert.DoesNotContain(run.Calls, call => call.StartsWith("stop", StringComparison.Ordinal));
        Assert.Contains("svc1 RUNNING", run.Output);
        Assert.False(File.Exists(repo.TargetFile("a.txt")));
    }

    [Fact]
    public void IISSites_SiteAndPoolAreStoppedForTheUpdate_UnknownSiteIsAWarning()
    {
        using TestRepository repo = NewRepository("IISSites", "[\"site1\",\"nosite\"]");

        var run = Run(repo, "GARDATRA_APPCMD_STATE", "site site1 Started pool1\napppool pool1 Started\n");

        Assert.True(run.ExitCode == 0, run.Output);
        Assert.Equal("one", File.ReadAllText(repo.TargetFile("a.txt")));
        AssertOrder(run.Calls, "stop site site1 watch=absent", "stop apppool pool1 watch=absent",
            "start apppool pool1 watch=present", "start site site1 watch=present");
        Assert.Contains("site site1 Started pool1\napppool pool1 Started", run.Output);
        Assert.Contains("[warn ] [IIS sites] IIS site (nosite) does not exist", run.Output);
    }

    [Fact]
    public void IISSites_WithoutAppCmdTheUpdateGoesOnWithAWarning()
    {
        using TestRepository repo = NewRepository("IISSites", "[\"site1\"]");

        // With withStandIns false, the work folder has no System32, so appcmd.exe cannot be found
        // there. The run must warn, still install a.txt, and log no calls.
        var run = Run(repo, "GARDATRA_APPCMD_STATE", "site site1 Started pool1\napppool pool1 Started\n", withStandIns: false);

        Assert.True(run.ExitCode == 0, run.Output);
        Assert.Contains("[warn ] [IIS sites] IIS is not installed on this computer", run.Output);
        Assert.Equal("one", File.ReadAllText(repo.TargetFile("a.txt")));
        Assert.Empty(run.Calls);
    }
}
