/*
 * Builds a temporary update repository, serves it over HTTP, and runs the built program against
 * it. The constructor creates Root and starts a listener on a free loopback port; a background
 * loop maps each request path onto a file under Root. AddFile zips one file per call and rebuilds
 * that version's packages.json, SetChannel points a channel at a version, and WriteConfig writes
 * updater.config. Run and RunProgram collect the program's exit code and output, and Dispose stops
 * the listener and deletes Root.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Gardatra.Updater.Tests;

/// <summary>
/// An update repository in a temp folder (channel-&lt;channel&gt;.txt, &lt;version&gt;/packages.json and one zip
/// a file), served over HTTP on 127.0.0.1 at a free port, and the work folders of one run.
/// </summary>
public sealed class TestRepository : IDisposable
{
    /// <summary>
    /// Every zip entry and every manifest dateTime use this single timestamp, so the file times in
    /// the zips and in packages.json agree.
    /// </summary>
    public static readonly DateTime FileTime = new(2026, 1, 2, 3, 4, 5);

    private readonly HttpListener mListener = new();
    private readonly List<string> mPackages = new();

    public string Root { get; } = Directory.CreateTempSubdirectory("gardatra-test-").FullName;
    public string RepoDirectory => Path.Combine(Root, "repo");
    public string TargetDirectory => Path.Combine(Root, "target");
    public string TempDirectory => Path.Combine(Root, "temp");
    public string Url { get; }

    public TestRepository()
    {
        Directory.CreateDirectory(RepoDirectory);
        Directory.CreateDirectory(TargetDirectory);
        int port = FreePort();
        Url = $"http://127.0.0.1:{port}/repo";
        mListener.Prefixes.Add($"http://127.0.0.1:{port}/");
        mListener.Start();
        // The serve loop is not awaited. It ends when the listener stops listening or
        // GetContextAsync throws, as happens once Dispose closes the listener.
        _ = Task.Run(ServeAsync);
    }

    public static int FreePort()
    {
        // Port 0 lets the OS choose a free port. The TcpListener is stopped at once so that
        // HttpListener can bind the same port.
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (mListener.IsListening)
        {
            HttpListenerContext context;
            try { context = await mListener.GetContextAsync(); } catch { return; }
            // The decoded URL path is resolved against Root, so /repo/1.0/packages.json serves
            // Root/repo/1.0/packages.json. Any path with no file behind it gets a 404.
            string path = Path.Combine(Root, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/'));
            if (File.Exists(path))
            {
                byte[] bytes = File.ReadAllBytes(path);
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
            }
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    /// <summary>
    /// Writes a file into a package of a version: its zip and its manifest entry.
    /// </summary>
    public TestRepository AddFile(string version, string package, string fileName, string content, string? updateMode = null, string targetDir = "", bool removeUnlistedFiles = false)
        => AddFile(version, package, fileName, Encoding.UTF8.GetBytes(content), updateMode, targetDir, removeUnlistedFiles);

    public TestRepository AddFile(string version, string package, string fileName, byte[] content, string? updateMode = null, string targetDir = "", bool removeUnlistedFiles = false)
    {
        // Slashes in targetDir become underscores in the zip name, so files with the same name in
        // different target folders get separate zips. For example, package app, targetDir sub/dir
        // and a.txt give app/sub_dira.txt.zip.
        string zipName = $"{package}/{targetDir.Replace('/', '_')}{fileName}.zip";
        string zipPath = Path.Combine(RepoDirectory, version, zipName);
        Directory.CreateDirectory(Path.GetDirectoryName(zipPath)!);
        // Create mode needs a file that does not exist yet, so deleting first lets a repeated
        // AddFile replace the zip.
        File.Delete(zipPath);
        using (ZipArchive archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            ZipArchiveEntry entry = archive.CreateEntry(fileName);
            entry.LastWriteTime = FileTime;
            using Stream stream = entry.Open();
            stream.Write(content);
        }

        string manifestPath = Path.Combine(RepoDirectory, version, "packages.json");
        // The .entries file keeps one tab-separated line per file added to this version.
        // packages.json is rebuilt from all of these lines on every call, so files added earlier
        // stay in the manifest.
        List<string> entries = File.Exists(manifestPath + ".entries") ? File.ReadAllLines(manifestPath + ".entries").ToList() : new();
        entries.Add(string.Join('\t', package, zipName, fileName, content.Length, updateMode ?? "", targetDir, removeUnlistedFiles));
        File.WriteAllLines(manifestPath + ".entries", entries);
        File.WriteAllText(manifestPath, BuildManifest(version, entries));
        return this;
    }

    private static string BuildManifest(string version, List<string> entries)
    {
        // Entries are grouped by package in the order each package first appears. A package's
        // removeUnlistedFiles comes from its first entry, and updateMode is written only when it
        // is not empty.
        var packages = entries.Select(e => e.Split('\t')).GroupBy(e => e[0]).Select(g =>
            $"{{\"id\":\"{g.Key}\",\"group\":\"g\",\"name\":\"{g.Key}\",\"removeUnlistedFiles\":{g.First()[6].ToLowerInvariant()},\"files\":[" +
            string.Join(",", g.Select(e =>
                $"{{\"zipName\":\"{e[1]}\",\"fileName\":\"{e[2]}\",\"fileType\":\"BIN\",\"version\":\"{version}\"," +
                $"\"dateTime\":\"{FileTime:yyyy.MM.dd. HH:mm:ss}\",\"fileSize\":{e[3]}" +
                (e[4].Length > 0 ? $",\"updateMode\":\"{e[4]}\"" : "") + $",\"targetDir\":\"{e[5]}\"}}")) + "]}");
        return $"{{\"schemaVersion\":1,\"product\":\"test\",\"channel\":\"release\",\"version\":\"{version}\",\"packages\":[{string.Join(",", packages)}]}}";
    }

    public TestRepository SetChannel(string channel, string version)
    {
        // The channel file holds only the version and a newline; for example, channel-release.txt
        // contains 1.0.
        File.WriteAllText(Path.Combine(RepoDirectory, $"channel-{channel}.txt"), version + "\n");
        return this;
    }

    /// <summary>
    /// Writes a config file of the given settings, with the test's folders and repository unless overridden.
    /// </summary>
    public string WriteConfig(params (string Key, string Value)[] settings)
    {
        // Each call rewrites the whole file from these defaults: this repository's URL, the
        // release channel, the app package and the test folders. Any setting passed in replaces
        // its default.
        Dictionary<string, string> values = new()
        {
            ["RepoUrl"] = Url,
            ["Channel"] = "release",
            ["Packages"] = "[\"app\"]",
            ["TargetDirectory"] = TargetDirectory,
            ["TempDirectory"] = TempDirectory,
            ["Language"] = "en",
            ["SelfUpdateRepoUrl"] = "",
        };
        foreach (var (key, value) in settings)
            values[key] = value;

        string path = Path.Combine(Root, "updater.config");
        // Values are HTML-encoded so that quotes in JSON lists such as ["app"] remain valid inside
        // XML attributes.
        File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n  <appSettings>\n" +
            string.Concat(values.Select(v => $"    <add key=\"{v.Key}\" value=\"{WebUtility.HtmlEncode(v.Value)}\" />\n")) +
            "  </appSettings>\n</configuration>\n");
        return path;
    }

    /// <summary>
    /// Runs the built program with --config=&lt;the test's config&gt; and the arguments; returns its exit code and output.
    /// </summary>
    public (int ExitCode, string Output) Run(params string[] arguments)
        => RunProgram(Path.Combine(AppContext.BaseDirectory, "Gardatra.Updater.Console"), Root, new[] { "--config=" + Path.Combine(Root, "updater.config") }.Concat(arguments));

    public static (int ExitCode, string Output) RunProgram(string program, string workingDirectory, IEnumerable<string> arguments, IDictionary<string, string>? environment = null)
    {
        ProcessStartInfo startInfo = new(program) { WorkingDirectory = workingDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string argument in arguments)
            startInfo.ArgumentList.Add(argument);
        foreach (var variable in environment ?? new Dictionary<string, string>())
            startInfo.Environment[variable.Key] = variable.Value;

        using Process process = Process.Start(startInfo)!;
        // Standard error is read asynchronously while standard output is read to the end, so a
        // child that fills one pipe cannot stall the read of the other.
        Task<string> error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        // A run that takes longer than two minutes is killed together with its child processes and
        // reported with whatever it had printed.
        if (!process.WaitForExit(120000))
        {
            process.Kill(true);
            throw new TimeoutException("The updater did not exit in time: " + output);
        }
        return (process.ExitCode, output + error.Result);
    }

    /// <summary>
    /// Copies the built program into Root/updater and returns the copy's executable.
    /// </summary>
    public string CopyProgram()
    {
        string installation = Path.Combine(Root, "updater");
        Directory.CreateDirectory(installation);
        // Only the top-level files of the build output are copied. File.Copy does not overwrite,
        // so CopyProgram can be called only once per repository.
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
            File.Copy(file, Path.Combine(installation, Path.GetFileName(file)));
        return Path.Combine(installation, "Gardatra.Updater.Console");
    }

    public string TargetFile(string relativePath) => Path.Combine(TargetDirectory, relativePath);

    public void Dispose()
    {
        mListener.Close();
        // Deleting Root is best effort, and failures are ignored so that Dispose does not throw.
        try { Directory.Delete(Root, true); } catch { }
    }
}
