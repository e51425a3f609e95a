using Xunit;

namespace Gardatra.Updater.Tests;

public class ClientUpdateTests
{
    [Fact]
    public void InstallsThenSkipsThenUpdatesAChangedFile()
    {
        using TestRepository repo = new();
        repo.AddFile("1.0", "app", "a.txt", "one").AddFile("1.0", "app", "b.txt", "bee", targetDir: "sub").SetChannel("release", "1.0");
        repo.WriteConfig();

        var first = repo.Run();
        Assert.True(first.ExitCode == 0, first.Output);
        Assert.Contains("File installed", first.Output);
        Assert.Equal("one", File.ReadAllText(repo.TargetFile("a.txt")));
        Assert.Equal("bee", File.ReadAllText(repo.TargetFile("sub/b.txt")));

        var second = repo.Run();
        Assert.True(second.ExitCode == 0, second.Output);
        Assert.Contains("Nothing to update!", second.Output);

        repo.AddFile("2.0", "app", "a.txt", "two!").AddFile("2.0", "app", "b.txt", "bee", targetDir: "sub").SetChannel("release", "2.0");
        var third = repo.Run();
        Assert.True(third.ExitCode == 0, third.Output);
        Assert.Contains("File updated", third.Output);
        Assert.Equal("two!", File.ReadAllText(repo.TargetFile("a.txt")));
    }
}
