/*
 * Copies update packages from remote channel repositories, plus files from an optional local
 * directory, into a SQL Server database. Each file becomes a RepoFile row, and its zip is stored
 * as RepoFileChunk rows of at most 4096 bytes. OnRun opens one connection and makes sure the
 * schema exists. Then, for every channel and package entry, it collects the package's files, adds
 * zipped local files, and stores them in one transaction per package. Unchanged files are skipped,
 * and rows for that repo URL and channel that are no longer listed are deleted before the commit.
 * A single result flag carries over between packages and channels, so the first failure blocks
 * every database step after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace Gardatra.Updater.Common;

/// <summary>
/// Adds a database target to the base worker. It uses the inherited Logger, Packages, StopSignal
/// and TempDirectory along with the inherited download helpers.
/// </summary>
public class UpdateWorkerServer : UpdateWorker
{
	#region Fields

	/// <summary>
	/// Required; the constructor throws ArgumentNullException on null, and OnStartup logs it only
	/// in masked form.
	/// </summary>
	private readonly string mConnectionString;
	/// <summary>
	/// Stays null when no local directory is given, and ProcessLocalRepoFiles then adds nothing and
	/// reports success.
	/// </summary>
	private readonly string mLocalRepoDirectory;
	/// <summary>
	/// Processed in list order; each channel resolves its own repository URL through
	/// DownloadChannelTxt.
	/// </summary>
	private readonly List<string> mChannels;

	#endregion Fields

	public UpdateWorkerServer(Logger logger, bool forcedUpdate, string connectionString, List<string> channels, List<string> packages, string localRepoDirectory, string compareDirectory, string targetDirectory, string tempDirectory, string repoUrl, string selfUpdateRepoUrl)
	: base(logger, forcedUpdate, packages, compareDirectory, targetDirectory, tempDirectory, repoUrl, selfUpdateRepoUrl)
	{
		mConnectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
		// The local directory is optional, so expansion runs only when a value is given.
		if (localRepoDirectory != null) mLocalRepoDirectory = PathUtil.ExpandPath(localRepoDirectory);
		mChannels = channels ?? throw new ArgumentNullException(nameof(channels));
	}

	protected override bool OnStartup()
	{
		// Configuration is logged only after base startup succeeds; a false result from the base
		// is passed straight on.
		if (!base.OnStartup()) return false;

		Logger.WriteInfo(LocalText.CaptionStartup, "Connection string: " + MaskConnectionString(mConnectionString));
		Logger.WriteInfo(LocalText.CaptionStartup, "Local repo directory: " + mLocalRepoDirectory);

		return true;
	}

	/// <summary>
	/// Parses the string with SqlConnectionStringBuilder and replaces a non-empty Password with
	/// asterisks. For example, "Server=db;User ID=u;Password=p" comes back with Password=*****. A
	/// string that fails to parse is replaced entirely, so the raw text is never logged.
	/// </summary>
	private static string MaskConnectionString(string connectionString)
	{
		try
		{
			var builder = new SqlConnectionStringBuilder(connectionString);
			if (!string.IsNullOrEmpty(builder.Password))
				builder.Password = "*****";
			return builder.ConnectionString;
		}
		catch (Exception)
		{
			return "*****";
		}
	}

	protected override void OnRun()
	{
		var connectionStringBuilder = CreateConnectionStringBuilder(mConnectionString);
		using (var connection = new SqlConnection(connectionStringBuilder.ConnectionString))
		{
			#region Connect to database

			// This result gates every later database step; it is never set back to true.
			var result = ConnectToDatabase(connection, connectionStringBuilder);

			#endregion

			#region Update database

			// The non-short-circuit & evaluates both operands, but neither has side effects, so it
			// behaves like &&.
			if (!StopSignal & result)
				result = UpdateDatabase(connection);

			#endregion

			// The loop keeps going after a failure, so DownloadChannelTxt still runs for each
			// channel even though all database steps are skipped.
			foreach (var channel in mChannels)
			{
				#region Download channel info

				var repoUrl = DownloadChannelTxt(null, LocalText.UpdateSearching, channel);

				#endregion

				#region Download package info

				// A null or empty channel URL skips every package for that channel without
				// changing result.
				if (!string.IsNullOrEmpty(repoUrl))
					foreach (var package in Packages)
					{
						// A stop request returns from OnRun at once, leaving the using block and
						// so disposing the connection.
						if (StopSignal) return;
						// Blank entries and entries starting with "#" (after trimming) are
						// ignored, so the package list can hold comment lines.
						if (string.IsNullOrWhiteSpace(package) || package.Trim().StartsWith("#")) continue;
						// For repoUrl "R" and package "core" this gives "R/core.xrs". That value
						// is the RepoUrl key for every row stored and cleaned up for this package,
						// local files included.
						var mainRepoUrl = repoUrl + "/" + package + ".xrs";
						// Each package gets its own list, so ProcessRepoFilesAsync and its cleanup see
						// only this package's files and the local ones, added once.
						var repoFiles = new List<RepoFile>();
						if (!StopSignal & result)
						{
							// Blocks on the async call with .Result, so OnRun stays synchronous.
							// Any outcome other than Added sets result to false and skips all
							// later packages.
							var addRepoFilesResult = AddRepoFilesAsync(repoUrl, package, channel, repoFiles).Result;
							if (addRepoFilesResult == AddRepoFilesResult.PackageNotFound)
								Logger.WriteError(LocalText.UpdateSearching, string.Format(LocalText.InstallPackageNotFoundInVersion, package.Trim(), GetRepoUrlBaseVersion(repoUrl)));
							result = addRepoFilesResult == AddRepoFilesResult.Added;
						}

						#endregion

						#region Add local

						// Local files are added to the same list under mainRepoUrl, so they are
						// stored and kept from cleanup together with each package.
						if (!StopSignal & result)
							result = ProcessLocalRepoFiles(mainRepoUrl, mLocalRepoDirectory, "", repoFiles);

						#endregion

						if (!StopSignal & result)
							result = ProcessRepoFilesAsync(connection, mainRepoUrl, channel, repoFiles).Result;
					}
			}
		}
	}

	/// <summary>
	/// Recurses depth-first and handles subdirectories before the files of the current directory.
	/// currentDirectory is passed relative to rootDirectory and made absolute by Path.Combine; an
	/// empty value yields the root itself.
	/// </summary>
	bool ProcessLocalRepoFiles(string repoUrl, string rootDirectory, string currentDirectory, List<RepoFile> repoFiles)
	{
		// A missing or unset root counts as success with nothing added, so the local source stays
		// optional.
		if (string.IsNullOrEmpty(rootDirectory)) return true;
		if (!Directory.Exists(rootDirectory)) return true;
		currentDirectory = Path.Combine(rootDirectory, currentDirectory);
		try
		{
			foreach (var subDirectory in Directory.GetDirectories(currentDirectory))
				if (!ProcessLocalRepoFiles(repoUrl, rootDirectory, subDirectory.Substring(rootDirectory.Length + 1), repoFiles))
					return false;
		}
		catch(Exception e)
		{
			Logger.WriteError(LocalText.EnumerateLocalRepoFiles, string.Format(LocalText.UnhandledErrorDetail, e.Message));
			return false;
		}

		Logger.WriteDebug(LocalText.EnumerateLocalRepoFiles, currentDirectory);
		try
		{
			foreach (var filePath in Directory.GetFiles(currentDirectory))
			{
				var fileInfo = new FileInfo(filePath);
				Logger.WriteDebug(LocalText.EnumerateLocalRepoFiles, fileInfo.FullName);
				var ext = fileInfo.Extension;
				if (ext.Length > 0 && ext[0] == '.')
					ext = ext.Substring(1);
				// Cuts the extension from the name. For "app.dll" this gives name "app" and ext
				// "dll"; a file with no extension keeps its full name and gets an empty ext.
				var name = fileInfo.Name.Substring(0, fileInfo.Name.Length - fileInfo.Extension.Length);
				var rawDir = currentDirectory;
				if (rawDir.StartsWith(".\\"))
					rawDir = rawDir.Substring(2, rawDir.Length - 2);
				// Flattens the directory into the zip name. For file "app.dll" in ".\lib", rawDir
				// becomes "_lib" and the zip name becomes "app_dll_lib.zip". ProcessRepoFilesAsync
				// builds the same name from TargetDir to find this zip again.
				rawDir = rawDir.Replace('\\', '_');
				if (rawDir.Length > 0)
					rawDir = "_" + rawDir;
				var zipName = $"{name}_{ext}{rawDir}.zip";
				var resultRepoUrl = "file://" + zipName;
				zipName = Path.Combine(TempDirectory, zipName);
				var zipFile = new FileInfo(zipName);
				// The zip is rebuilt unless one exists whose creation time is not older than the
				// source's and whose length equals the source's length.
				if (!zipFile.Exists || zipFile.CreationTime < fileInfo.CreationTime || zipFile.Length != fileInfo.Length)
				{
					CreateDirectoryIfNotExists(null, LocalText.EnumerateLocalRepoFiles, zipFile.DirectoryName);
					DeleteFileIfExists(null, LocalText.EnumerateLocalRepoFiles, zipFile.FullName, LogLevel.Error);
					// Each zip holds one entry named after the source file, compressed with
					// CompressionLevel.Optimal.
					using (var stream = new FileStream(zipName, FileMode.Create))
					using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
						archive.CreateEntryFromFile(fileInfo.FullName, fileInfo.Name, CompressionLevel.Optimal);
					// Reloads the FileInfo so that ZipSize below holds the length of the newly
					// written zip.
					zipFile = new FileInfo(zipName);
				}
				var repoFile = new RepoFile()
				{
					Local = true,
					RepoUrl = new Uri(repoUrl),
					Channel = "", // No matter, other channel used
					AppId = 0, // Zero value, not used
					OptId = 0, // Zero value, not used
					ZipName = resultRepoUrl, // Relative
					ZipSize = zipFile.Length,
					FileName = fileInfo.Name,
					FileType = ext.ToUpper(),
					Version = "0.0",
					DateTime = fileInfo.CreationTime,
					FileSize = fileInfo.Length,
					UpdateMode = "ALLWAYS",
					TargetDir = currentDirectory.StartsWith(".\\") ? currentDirectory.Substring(2) : currentDirectory,
				};
				repoFiles.Add(repoFile);
			}
		}
		catch (Exception e)
		{
			Logger.WriteError(LocalText.EnumerateLocalRepoFiles, string.Format(LocalText.UnhandledErrorDetail, e.Message));
			return false;
		}

		return true;
	}

	/// <summary>
	/// Runs all of one package's files in one transaction. For each file it downloads remote zips,
	/// upserts the RepoFile row, then replaces the chunks; the first failure rolls back and returns
	/// false. Cleanup and commit come last, so a package is stored entirely or not at all.
	/// </summary>
	async Task<bool> ProcessRepoFilesAsync(SqlConnection connection, string repoUrl, string channel, List<RepoFile> repoFiles)
	{
		Logger.WriteInfo("Begin transaction", null);
		var transaction = connection.BeginTransaction();
		Logger.WriteInfo("Searching updates", null);
		var totalPercent = 0f;
		// The progress step per file is 100 / count; with 4 files the steps are 25, 50, 75 and
		// 100. An empty list gives float infinity and no exception; the loop is skipped and
		// cleanup then removes every row for this repoUrl and channel.
		var totalPercentDelta = 100f / repoFiles.Count;
		for (var i = 0; i < repoFiles.Count; i++)
		{
			var repoFile = repoFiles[i];
			var ext = Path.GetExtension(repoFile.FileName);
			if (ext.Length > 0 && ext[0] == '.')
				ext = ext.Substring(1);
			var name = repoFile.FileName.Substring(0, repoFile.FileName.Length - Path.GetExtension(repoFile.FileName).Length);
			// TargetDir already has a leading ".\" removed for local files, so this rebuilds the
			// same zip name that ProcessLocalRepoFiles wrote.
			var rawDir = repoFile.TargetDir.Replace('\\', '_');
			if (rawDir.Length > 0)
				rawDir = "_" + rawDir;
			var zipFileName = $"{name}_{ext}{rawDir}.zip";
			var zipFilePath = Path.Combine(TempDirectory, zipFileName);
			#region Download

			totalPercent += totalPercentDelta;
			var caption = $"{i + 1}/{repoFiles.Count} {repoFile.FileName}";
			// Local files already have their zip in TempDirectory, so only remote entries are
			// downloaded to zipFilePath.
			if (!repoFile.Local)
				if (!await DownloadRepoFileAsync((int)totalPercent, caption, repoFile, zipFilePath))
				{
					transaction.Rollback();
					return false;
				}

			#endregion

			#region Store repo file info

			if (!StoreRepoFileInfo((int)totalPercent, caption, connection, transaction, repoUrl, repoFile))
			{
				transaction.Rollback();
				return false;
			}

			#endregion

			#region Store repo file chunks

			if (!StoreRepoFileChunks((int)totalPercent, caption, connection, transaction, repoUrl, repoFile, zipFilePath))
			{
				transaction.Rollback();
				return false;
			}

			#endregion
		}

		#region Cleanup
		// Cleanup runs in the same transaction, so deletions commit together with the new rows;
		// a failed cleanup rolls the package back.
		if (!CleanupDatabase(connection, transaction, repoUrl, channel, repoFiles))
		{
			transaction.Rollback();
			return false;
		}
		#endregion

		#region Commit

		// Progress is reported as 99 rather than 100 before the commit.
		Logger.WriteInfo("Commit transaction", null, Logger.MakeTotalPercentProperty(99));
		transaction.Commit();

		#endregion

		return true;
	}

	/// <summary>
	/// First looks up an existing row by its identity columns: URL, channel, ids, zip name, file
	/// name, type and target directory. Skip is set when ZipSize, Version, DateTime and FileSize
	/// all match. Otherwise it inserts (when Id is 0) or updates the row and reads the row id back.
	/// </summary>
	bool StoreRepoFileInfo(int? totalPercent, string caption, SqlConnection connection, SqlTransaction transaction, string repoUrl, RepoFile repoFile)
	{
		Logger.WriteDebug(caption, "Store repo file info", Logger.MakeTotalPercentProperty(totalPercent));
		try
		{
			// Resets Skip so that a value left from an earlier call cannot suppress the write. If
			// no row matches, Skip stays false and Id keeps its current value.
			repoFile.Skip = false;
			using (var cmd = new SqlCommand())
			{
				cmd.Connection = connection;
				cmd.Transaction = transaction;
				cmd.CommandType = System.Data.CommandType.Text;
				cmd.CommandText =
@"SELECT
	Id
	, Skip = CASE WHEN 
		(ZipSize = @ZipSize) 
		AND (Version = @Version) 
		AND (DateTime = @DateTime) 
		AND (FileSize = @FileSize) THEN 1 ELSE 0 END
FROM
	RepoFile
WHERE
	(RepoUrl = @RepoUrl)
	AND (Channel = @Channel)
	AND (AppId = @AppId)
	AND (OptId = @OptId)
	AND (ZipName = @ZipName)
	AND (FileName = @FileName)
	AND (FileType = @FileType)
	AND (TargetDir = @TargetDir)";
				cmd.Parameters.AddWithValue("RepoUrl", repoUrl);
				cmd.Parameters.AddWithValue("Channel", repoFile.Channel);
				cmd.Parameters.AddWithValue("AppId", repoFile.AppId);
				cmd.Parameters.AddWithValue("OptId", repoFile.OptId);
				cmd.Parameters.AddWithValue("ZipName", repoFile.ZipName);
				cmd.Parameters.AddWithValue("FileName", repoFile.FileName);
				cmd.Parameters.AddWithValue("FileType", repoFile.FileType);
				cmd.Parameters.AddWithValue("TargetDir", repoFile.TargetDir);
				cmd.Parameters.AddWithValue("ZipSize", repoFile.ZipSize);
				cmd.Parameters.AddWithValue("Version", repoFile.Version);
				cmd.Parameters.AddWithValue("DateTime", repoFile.DateTime);
				cmd.Parameters.AddWithValue("FileSize", repoFile.FileSize);
				using (var reader = cmd.ExecuteReader())
					while (reader.Read())
					{
						// If more than one row matches, the last row read decides both Id and
						// Skip.
						repoFile.Id = reader.GetInt32(0);
						repoFile.Skip = reader.GetInt32(1) == 1;
					}
			}

			if (!repoFile.Skip)
				using (var cmd = new SqlCommand())
				{
					cmd.Connection = connection;
					cmd.Transaction = transaction;
					cmd.CommandType = System.Data.CommandType.Text;
					// ZipSize is written as 0 here and set to the real length only after all
					// chunks are stored. A row therefore qualifies for Skip only once its chunk
					// upload has finished. SCOPE_IDENTITY returns a decimal, hence the
					// Convert.ToInt32.
					cmd.CommandText =
	@"IF (@RepoFileId = 0)
BEGIN
	INSERT 
		RepoFile
		(RepoUrl, Channel, AppId, OptId, ZipName, ZipSize, FileName, FileType, Version, DateTime, FileSize, UpdateMode, TargetDir)
	VALUES
		(@RepoUrl, @Channel, @AppId, @OptId, @ZipName, 0, @FileName, @FileType, @Version, @DateTime, @FileSize, @UpdateMode, @TargetDir);
	SET @RepoFileId = (SELECT SCOPE_IDENTITY());
END ELSE BEGIN
	UPDATE
		RepoFile
	SET
		RepoUrl = @RepoUrl,
		Channel = @Channel,
		AppId = @AppId, 
		OptId = @OptId, 
		ZipName = @ZipName, 
		ZipSize = 0, --@ZipSize, 
		FileName = @FileName, 
		FileType = @FileType,  
		Version = @Version, 
		DateTime = @DateTime, 
		FileSize = @FileSize, 
		UpdateMode = @UpdateMode, 
		TargetDir = @TargetDir
	WHERE
		(Id = @RepoFileId);
END;
SELECT @RepoFileId";
					cmd.Parameters.AddWithValue("RepoFileId", repoFile.Id);
					cmd.Parameters.AddWithValue("RepoUrl", repoUrl);
					cmd.Parameters.AddWithValue("Channel", repoFile.Channel);
					cmd.Parameters.AddWithValue("AppId", repoFile.AppId);
					cmd.Parameters.AddWithValue("OptId", repoFile.OptId);
					cmd.Parameters.AddWithValue("ZipName", repoFile.ZipName);
					cmd.Parameters.AddWithValue("FileName", repoFile.FileName);
					cmd.Parameters.AddWithValue("FileType", repoFile.FileType);
					cmd.Parameters.AddWithValue("Version", repoFile.Version);
					cmd.Parameters.AddWithValue("DateTime", repoFile.DateTime);
					cmd.Parameters.AddWithValue("FileSize", repoFile.FileSize);
					cmd.Parameters.AddWithValue("UpdateMode", repoFile.UpdateMode ?? string.Empty);    // a file without updateMode (the default mode) is stored with an empty one: the column is NOT NULL
					cmd.Parameters.AddWithValue("TargetDir", repoFile.TargetDir);
					repoFile.Id = Convert.ToInt32(cmd.ExecuteScalar());
				}
		}
		catch (Exception e)
		{
			Logger.WriteError(caption, string.Format(LocalText.DatabaseError, e.ToString()));
			return false;
		}
		return true;
	}

	/// <summary>
	/// Does nothing for skipped files. Otherwise it deletes the row's old chunks and inserts the
	/// zip in 4096-byte pieces, which fit the varbinary(4096) column. For a 10000-byte zip this
	/// gives chunks of 4096, 4096 and 1808 bytes, and then ZipSize is set to 10000.
	/// </summary>
	bool StoreRepoFileChunks(int? totalPercent, string caption, SqlConnection connection, SqlTransaction transaction, string repoUrl, RepoFile repoFile, string repoFilePath)
	{
		if (repoFile.Skip) return true;
		Logger.WriteDebug(caption, LocalText.StoreRepoFileChunk, Logger.MakeTotalPercentProperty(totalPercent));
		try
		{
			long zipSize;
			using (var cmd = new SqlCommand())
			{
				cmd.Connection = connection;
				cmd.Transaction = transaction;
				cmd.CommandType = System.Data.CommandType.Text;
				cmd.CommandText = "DELETE RepoFileChunk WHERE RepoFileId = @RepoFileId";
				cmd.Parameters.AddWithValue("@RepoFileId", repoFile.Id);
				cmd.ExecuteNonQuery();
				using (var fileStream = new FileStream(repoFilePath, FileMode.Open, FileAccess.Read))
				{
					var reader = new BinaryReader(fileStream);
					// The size is taken once when the file is opened; both the loop counter and
					// the final ZipSize come from it.
					zipSize = fileStream.Length;
					var fileSize = zipSize;
					while (fileSize > 0)
					{
						var bytes = reader.ReadBytes(4096);
						// An empty read ends the loop even if fewer bytes arrived than the length
						// said, so a file that shrinks cannot cause an endless loop.
						if (bytes.Length == 0) break;
						fileSize -= bytes.Length;
						using (var cmd2 = new SqlCommand())
						{
							cmd2.Connection = connection;
							cmd2.Transaction = transaction;
							cmd2.CommandType = System.Data.CommandType.Text;
							cmd2.CommandText = "INSERT RepoFileChunk (RepoFileId, Chunk) VALUES (@RepoFileId, @Chunk)";
							cmd2.Parameters.AddWithValue("@RepoFileId", repoFile.Id);
							// The parameter size is set to the actual chunk length, so the last,
							// shorter chunk is stored without padding.
							cmd2.Parameters.Add("@Chunk", System.Data.SqlDbType.VarBinary, bytes.Length).Value = bytes;
							cmd2.ExecuteNonQuery();
						}
					}
				}
			}
			using (var cmd = new SqlCommand())
			{
				cmd.Connection = connection;
				cmd.Transaction = transaction;
				cmd.CommandType = System.Data.CommandType.Text;
				cmd.CommandText = "UPDATE RepoFile SET ZipSize = @ZipSize WHERE Id = @Id";
				cmd.Parameters.AddWithValue("Id", repoFile.Id);
				cmd.Parameters.AddWithValue("ZipSize", zipSize);
				cmd.ExecuteNonQuery();
			}
		}
		catch (Exception e)
		{
			Logger.WriteError(caption, string.Format(LocalText.DatabaseError, e.ToString()));
			return false;
		}
		return true;
	}

	/// <summary>
	/// Runs outside any transaction and can be repeated safely, because each step checks first
	/// whether its table or column exists. It creates RepoFile and RepoFileChunk when they are
	/// missing. To an older RepoFile table without Channel it adds the column with default
	/// 'release', and WITH VALUES fills existing rows.
	/// </summary>
	bool UpdateDatabase(SqlConnection connection)
	{
		Logger.WriteInfo(null, LocalText.DatabaseUpdate);
		try
		{
			using (var cmd = new SqlCommand())
			{
				cmd.Connection = connection;
				cmd.CommandType = System.Data.CommandType.Text;
				cmd.CommandText = @"IF NOT EXISTS (SELECT 1 FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[RepoFile]') AND type = N'U')
BEGIN
	CREATE TABLE [dbo].[RepoFile](
		[Id] [int] IDENTITY(1,1) NOT NULL,
		[RepoUrl] [varchar](512) NOT NULL,
		[Channel] [varchar](32) NOT NULL CONSTRAINT [DF_RepoFile_Channel] DEFAULT ('release'),
		[AppId] [int] NOT NULL,
		[OptId] [int] NOT NULL,
		[ZipName] [varchar](512) NOT NULL,
		[ZipSize] [bigint] NOT NULL,
		[FileName] [varchar](512) NOT NULL,
		[FileType] [varchar](32) NOT NULL,
		[Version] [varchar](32) NOT NULL,
		[DateTime] [datetime] NOT NULL,
		[FileSize] [bigint] NOT NULL,
		[UpdateMode] [varchar](32) NOT NULL,
		[TargetDir] [varchar](32) NOT NULL,
	CONSTRAINT [pRepoFile] PRIMARY KEY CLUSTERED 
	(
		[Id] ASC
	)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
	) ON [PRIMARY];
END;

IF NOT EXISTS (SELECT 1 FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[RepoFileChunk]') AND type = N'U')
BEGIN
	CREATE TABLE [dbo].[RepoFileChunk](
		[Id] [int] IDENTITY(1,1) NOT NULL,
		[RepoFileId] [int] NOT NULL,
		[Chunk] [varbinary](4096) NOT NULL,
	 CONSTRAINT [PK_RepoFileChunk] PRIMARY KEY CLUSTERED 
	(
		[Id] ASC
	)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
	) ON [PRIMARY];
END;

IF OBJECT_ID('dbo.RepoFile', 'U') IS NOT NULL
AND COL_LENGTH('dbo.RepoFile', 'Channel') IS NULL
BEGIN
	ALTER TABLE RepoFile 
		ADD Channel VARCHAR(32) NOT NULL CONSTRAINT DF_RepoFile_Channel DEFAULT ('release') WITH VALUES;
END
";
				cmd.ExecuteNonQuery();
			}
		}
		catch (Exception e)
		{
			Logger.WriteError(LocalText.DatabaseUpdate, string.Format(LocalText.DatabaseError, e.ToString()));
			return false;
		}
		return true;
	}

	/// <summary>
	/// Delete old files info from database
	/// </summary>
	bool CleanupDatabase(SqlConnection connection, SqlTransaction transaction, string repoUrl, string channel, List<RepoFile> repoFiles)
	{
		Logger.WriteInfo(null, LocalText.DatabaseCleanup);

		// Stored rows are read into memory completely before any deletion. A SqlConnection without
		// MARS cannot run another command while a reader is open.
		var storedFiles = new List<RepoFile>();
		try
		{
			using (var cmd = new SqlCommand())
			{
				cmd.Connection = connection;
				cmd.Transaction = transaction;
				cmd.CommandType = System.Data.CommandType.Text;
				// Only rows for this package's repo URL and the given channel are loaded, so other
				// packages and channels are never deleted here.
				cmd.CommandText = @"SELECT
	Id,
	RepoUrl,
	Channel,
	AppId, 
	OptId, 
	ZipName, 
	ZipSize, 
	FileName, 
	FileType, 
	Version, 
	DateTime, 
	FileSize, 
	UpdateMode, 
	TargetDir
	FROM
	RepoFile
WHERE
	(RepoUrl = @RepoUrl)
	AND (Channel = @Channel)";
				cmd.Parameters.AddWithValue("RepoUrl", repoUrl);
				cmd.Parameters.AddWithValue("Channel", channel);
				using (var reader = cmd.ExecuteReader())
					while (reader.Read())
					{
						var storedFile = new RepoFile();
						storedFile.Id = reader.GetInt32(reader.GetOrdinal("Id"));
						storedFile.RepoUrl = new Uri(reader.GetString(reader.GetOrdinal("RepoUrl")));
						storedFile.Channel = reader.GetString(reader.GetOrdinal("Channel"));
						storedFile.AppId = reader.GetInt32(reader.GetOrdinal("AppId"));
						storedFile.OptId = reader.GetInt32(reader.GetOrdinal("OptId"));
						storedFile.ZipName = reader.GetString(reader.GetOrdinal("ZipName"));
						storedFile.ZipSize = reader.GetInt64(reader.GetOrdinal("ZipSize"));
						storedFile.FileName = reader.GetString(reader.GetOrdinal("FileName"));
						storedFile.FileType = reader.GetString(reader.GetOrdinal("FileType"));
						storedFile.Version = reader.GetString(reader.GetOrdinal("Version"));
						storedFile.DateTime = reader.GetDateTime(reader.GetOrdinal("DateTime"));
						storedFile.FileSize = reader.GetInt64(reader.GetOrdinal("FileSize"));
						storedFile.UpdateMode = reader.GetString(reader.GetOrdinal("UpdateMode"));
						storedFile.TargetDir = reader.GetString(reader.GetOrdinal("TargetDir"));
						storedFiles.Add(storedFile);
					}
			}

			//
			// Find deleted in database
			//
			foreach (var storedFile in storedFiles)
			{
				var found = false;
				// Rows match on identity columns only; the SELECT has already limited them to this
				// RepoUrl. Size, version and date changes are handled by StoreRepoFileInfo, not by
				// deletion.
				foreach (var repoFile in repoFiles)
					if ((storedFile.Channel == repoFile.Channel)
							&& (storedFile.AppId == repoFile.AppId)
							&& (storedFile.OptId == repoFile.OptId)
							&& (storedFile.ZipName == repoFile.ZipName)
							&& (storedFile.FileName == repoFile.FileName)
							&& (storedFile.FileType == repoFile.FileType)
							&& (storedFile.TargetDir == repoFile.TargetDir))
					{
						found = true;
						break;
					}
				// A row with no identity match in repoFiles is deleted. Its chunks go first, then
				// the row, both inside the package transaction.
				if (!found)
				{
					using (var cmd = new SqlCommand())
					{
						cmd.Connection = connection;
						cmd.Transaction = transaction;
						cmd.CommandType = System.Data.CommandType.Text;
						cmd.CommandText = "DELETE RepoFileChunk WHERE (RepoFileId = @RepoFileId);\r\n"
							+ "DELETE RepoFile WHERE (Id = @RepoFileId)";
						cmd.Parameters.AddWithValue("@RepoFileId", storedFile.Id);
						cmd.ExecuteNonQuery();
					}
				}
			}
		}
		catch (Exception e)
		{
			Logger.WriteError(LocalText.DatabaseUpdate, string.Format(LocalText.DatabaseError, e.ToString()));
			return false;
		}
		return true;
	}
}
