/*
 * Runs the updater end to end in server mode against a process that speaks the SQL Server protocol
 * and keeps its tables in a SQLite file, then reads that file back to check the RepoFile rows and
 * the RepoFileChunk chunks. The first test covers storing zipped files in chunks, leaving rows and
 * chunks untouched on a rerun, removing a file dropped from the manifest, and failing once the
 * server is gone. The second covers several packages that share the same local files. StandIn
 * starts the process on a free port, waits until it listens, and answers each query with a fresh
 * read-only connection.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Gardatra.Updater.Tests;

/// <summary>
/// Server mode (RepoConnectionString set) against the SQL Server stand-in of stubs/SqlServer, whose
/// tables are read back from its SQLite file.
/// </summary>
public class ServerModeTests
{
    [Fact]
    public void StoresFilesInChunksSkipsThemRemovesDroppedOnesAndFailsWithoutServer()
    {
        using TestRepository repo = new();
        using StandIn server = new(repo.Root);
        // Random bytes barely compress, so the zip stays above 10000 bytes and must span at least
        // three 4096-byte chunks.
        byte[] big = RandomNumberGenerator.GetBytes(10000);
        repo.AddFile("1.0", "app", "big.bin", big, "ALLWAYS").AddFile("1.0", "app", "a.txt", "one", null, "sub").SetChannel("release", "1.0");
        Directory.CreateDirectory(Path.Combine(repo.Root, "local"));
        File.WriteAllText(Path.Combine(repo.Root, "local", "notes.txt"), "local notes");
        repo.WriteConfig(("RepoConnectionString", server.ConnectionString), ("LocalRepoDirectory", "local"));

        var first = repo.Run();
        Assert.True(first.ExitCode == 0, first.Output);
        List<string> rows = server.Rows();
        // Three rows: big.bin and a.txt from the repository plus notes.txt from the local
        // directory.
        Assert.Equal(3, rows.Count);
        string repoUrl = repo.Url + "/1.0/app.xrs";
        foreach (var (fileName, zipName, size, mode, targetDir) in new[] { ("big.bin", "app/big.bin.zip", big.Length, "ALLWAYS", ""), ("a.txt", "app/suba.txt.zip", 3, "", "sub") })
        {
            byte[] zip = File.ReadAllBytes(Path.Combine(repo.RepoDirectory, "1.0", zipName));
            int id = server.IdOf(fileName);
            // The target directory "sub" appears both in the zip name "app/suba.txt.zip" and in
            // the last field, while a null update mode is stored as an empty field.
            Assert.Contains($"{id}|{repoUrl}|release|{zipName}|{zip.Length}|{fileName}|1.0|2026-01-02 03:04:05.000|{size}|{mode}|{targetDir}", rows);
            // The chunks, joined in Id order, must equal the repository's zip byte for byte.
            Assert.Equal(zip, server.Chunks(id).SelectMany(c => c).ToArray());
        }
        List<byte[]> bigChunks = server.Chunks(server.IdOf("big.bin"));
        // Every chunk except the last is exactly 4096 bytes; on failure the message lists all
        // chunk sizes.
        Assert.True(bigChunks.Count > 1 && bigChunks.SkipLast(1).All(c => c.Length == 4096), string.Join(",", bigChunks.Select(c => c.Length)));
        int localId = server.IdOf("notes.txt");
        Assert.Contains(rows, r => r.StartsWith($"{localId}|{repoUrl}||file://notes_txt_local.zip|") && r.EndsWith("|local"));
        using (ZipArchive archive = new(new MemoryStream(server.Chunks(localId).SelectMany(c => c).ToArray())))
            Assert.Equal("local notes", new StreamReader(archive.GetEntry("notes.txt")!.Open()).ReadToEnd());

        // Comparing the chunk ids after the rerun shows that no chunk was rewritten or added.
        List<long> chunkIds = server.ChunkIds();
        var second = repo.Run();
        Assert.True(second.ExitCode == 0, second.Output);
        Assert.Equal(rows, server.Rows());
        Assert.Equal(chunkIds, server.ChunkIds());

        // the version's manifest is published again without big.bin
        int dropped = server.IdOf("big.bin");
        // Deleting the entries file and adding only a.txt again republishes 1.0 without big.bin;
        // its id was read beforehand because the row is gone after the run.
        File.Delete(Path.Combine(repo.RepoDirectory, "1.0", "packages.json.entries"));
        repo.AddFile("1.0", "app", "a.txt", "one", null, "sub");
        var third = repo.Run();
        Assert.True(third.ExitCode == 0, third.Output);
        Assert.DoesNotContain(server.Rows(), r => r.Contains("|big.bin|"));
        // The dropped file's chunks are removed together with its row.
        Assert.Empty(server.Chunks(dropped));
        // Only a.txt and notes.txt remain.
        Assert.Equal(2, server.Rows().Count);

        server.Stop();
        // A short connect timeout only shortens the wait for the refused connection.
        repo.WriteConfig(("RepoConnectionString", server.ConnectionString + ";Connect Timeout=3"), ("LocalRepoDirectory", "local"));
        var stopped = repo.Run();
        // With the server stopped, the run must fail with exit code 1 and report the download
        // error.
        Assert.Equal(1, stopped.ExitCode);
        Assert.Contains("Error occured while download update data", stopped.Output);
    }

    [Fact]
    public void EachPackageStoresOnlyItsOwnFilesBesideTheLocalOnesEvenWithoutAnExtension()
    {
        using TestRepository repo = new();
        using StandIn server = new(repo.Root);
        // Two packages with one file each, and a local file whose name has no extension.
        repo.AddFile("1.0", "app", "a.txt", "one").AddFile("1.0", "lib", "c.txt", "three").SetChannel("release", "1.0");
        Directory.CreateDirectory(Path.Combine(repo.Root, "local"));
        File.WriteAllText(Path.Combine(repo.Root, "local", "README"), "no extension");
        repo.WriteConfig(("Packages", "[\"app\",\"lib\"]"), ("RepoConnectionString", server.ConnectionString), ("LocalRepoDirectory", "local"));

        var run = repo.Run();
        Assert.True(run.ExitCode == 0, run.Output);
        List<string[]> rows = server.Rows().Select(r => r.Split('|')).ToList();
        // Rows come back in Id order; cutting repo.Url plus the five characters of "/1.0/" from
        // RepoUrl leaves the package's .xrs name, and field 5 is the file name, so README is
        // expected once for each package.
        Assert.Equal(new[] { "app.xrs|a.txt", "app.xrs|README", "lib.xrs|c.txt", "lib.xrs|README" },
            rows.Select(f => f[1][(repo.Url.Length + 5)..] + "|" + f[5]));
        using ZipArchive archive = new(new MemoryStream(server.Chunks(int.Parse(rows[3][0])).SelectMany(c => c).ToArray()));
        Assert.Equal("no extension", new StreamReader(archive.GetEntry("README")!.Open()).ReadToEnd());
    }

    /// <summary>
    /// The stand-in process on a free port, with its SQLite file in the test's folder.
    /// </summary>
    private sealed class StandIn : IDisposable
    {
        private readonly Process mProcess;
        /// <summary>
        /// The SQLite file the started process writes and the queries read.
        /// </summary>
        private readonly string mDataFile;

        public string ConnectionString { get; }

        public StandIn(string folder)
        {
            int port = TestRepository.FreePort();
            mDataFile = Path.Combine(folder, "sqlserver.db");
            ConnectionString = $"Data Source=127.0.0.1,{port};Initial Catalog=Updater;User ID=updater";
            // The program's path comes from the test assembly's "SqlServerStandIn" metadata, and
            // ".exe" is added only on Windows.
            string program = typeof(StandIn).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "SqlServerStandIn").Value!;
            ProcessStartInfo startInfo = new(program + (OperatingSystem.IsWindows() ? ".exe" : "")) { RedirectStandardOutput = true };
            startInfo.ArgumentList.Add(port.ToString());
            startInfo.ArgumentList.Add(mDataFile);
            // The read below waits at most 30 seconds for the line that signals the process is
            // listening.
            mProcess = Process.Start(startInfo)!;
            // It writes one line once it listens.
            if (!mProcess.StandardOutput.ReadLineAsync().Wait(30000))
                throw new TimeoutException("The SQL Server stand-in did not start.");
        }

        public void Stop()
        {
            // Checking HasExited lets Dispose call Stop again after a test has already stopped the
            // process.
            if (!mProcess.HasExited)
                Process.GetProcessById(mProcess.Id).Kill();
            mProcess.WaitForExit(10000);
        }

        public void Dispose()
        {
            Stop();
            mProcess.Dispose();
        }

        /// <summary>
        /// RepoFile rows as "Id|RepoUrl|Channel|ZipName|ZipSize|FileName|Version|DateTime|FileSize|UpdateMode|TargetDir".
        /// </summary>
        public List<string> Rows() => Query("SELECT Id, RepoUrl, Channel, ZipName, ZipSize, FileName, Version, DateTime, FileSize, UpdateMode, TargetDir FROM RepoFile ORDER BY Id",
            r => string.Join("|", Enumerable.Range(0, r.FieldCount).Select(r.GetValue)));

        /// <summary>
        /// Single throws unless exactly one row has this file name.
        /// </summary>
        public int IdOf(string fileName) => Query($"SELECT Id FROM RepoFile WHERE FileName = '{fileName}'", r => r.GetInt32(0)).Single();

        public List<byte[]> Chunks(int repoFileId) => Query($"SELECT Chunk FROM RepoFileChunk WHERE RepoFileId = {repoFileId} ORDER BY Id", r => (byte[])r.GetValue(0));

        public List<long> ChunkIds() => Query("SELECT Id FROM RepoFileChunk ORDER BY Id", r => r.GetInt64(0));

        /// <summary>
        /// Each query opens its own read-only connection with pooling off, so no connection keeps
        /// the file open between runs of the updater.
        /// </summary>
        private List<T> Query<T>(string sql, Func<SqliteDataReader, T> read)
        {
            using SqliteConnection connection = new($"Data Source={mDataFile};Mode=ReadOnly;Pooling=False");
            connection.Open();
            using SqliteCommand command = new(sql, connection);
            using SqliteDataReader reader = command.ExecuteReader();
            List<T> result = new();
            while (reader.Read())
                result.Add(read(reader));
            return result;
        }
    }
}
