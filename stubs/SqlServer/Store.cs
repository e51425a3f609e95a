// Stand-in for Microsoft SQL Server, used by the tests and local runs of the updater's server mode.
// Runs the statements of UpdateWorkerServer, recognized by their text with whitespace normalized,
// against the RepoFile and RepoFileChunk tables kept in a SQLite file. Any other statement is an error.
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Gardatra.Updater.SqlServerStandIn;

public sealed partial class Store : IDisposable
{
    #region The updater's statements

    private const string UpdateDatabaseSql = """
        IF NOT EXISTS (SELECT 1 FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[RepoFile]') AND type = N'U')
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
        """;

    private const string FindFileSql = """
        SELECT Id , Skip = CASE WHEN (ZipSize = @ZipSize) AND (Version = @Version) AND (DateTime = @DateTime) AND (FileSize = @FileSize) THEN 1 ELSE 0 END
        FROM RepoFile
        WHERE (RepoUrl = @RepoUrl) AND (Channel = @Channel) AND (AppId = @AppId) AND (OptId = @OptId) AND (ZipName = @ZipName)
        AND (FileName = @FileName) AND (FileType = @FileType) AND (TargetDir = @TargetDir)
        """;

    private const string StoreFileSql = """
        IF (@RepoFileId = 0)
        BEGIN
        INSERT RepoFile (RepoUrl, Channel, AppId, OptId, ZipName, ZipSize, FileName, FileType, Version, DateTime, FileSize, UpdateMode, TargetDir)
        VALUES (@RepoUrl, @Channel, @AppId, @OptId, @ZipName, 0, @FileName, @FileType, @Version, @DateTime, @FileSize, @UpdateMode, @TargetDir);
        SET @RepoFileId = (SELECT SCOPE_IDENTITY());
        END ELSE BEGIN
        UPDATE RepoFile
        SET RepoUrl = @RepoUrl, Channel = @Channel, AppId = @AppId, OptId = @OptId, ZipName = @ZipName, ZipSize = 0, --@ZipSize,
        FileName = @FileName, FileType = @FileType, Version = @Version, DateTime = @DateTime, FileSize = @FileSize, UpdateMode = @UpdateMode, TargetDir = @TargetDir
        WHERE (Id = @RepoFileId);
        END;
        SELECT @RepoFileId
        """;

    private const string DeleteChunksSql = "DELETE RepoFileChunk WHERE RepoFileId = @RepoFileId";
    private const string InsertChunkSql = "INSERT RepoFileChunk (RepoFileId, Chunk) VALUES (@RepoFileId, @Chunk)";
    private const string SetZipSizeSql = "UPDATE RepoFile SET ZipSize = @ZipSize WHERE Id = @Id";

    private const string ListFilesSql = """
        SELECT Id, RepoUrl, Channel, AppId, OptId, ZipName, ZipSize, FileName, FileType, Version, DateTime, FileSize, UpdateMode, TargetDir
        FROM RepoFile WHERE (RepoUrl = @RepoUrl) AND (Channel = @Channel)
        """;

    private const string DeleteFileSql = "DELETE RepoFileChunk WHERE (RepoFileId = @RepoFileId); DELETE RepoFile WHERE (Id = @RepoFileId)";

    #endregion

    // The statement kinds a DONE token names (its CurCmd).
    private const ushort Select = 0xC1, Insert = 0xC3, Delete = 0xC4, Update = 0xC5;

    private const string RepoFileColumns = "RepoUrl, Channel, AppId, OptId, ZipName, ZipSize, FileName, FileType, Version, DateTime, FileSize, UpdateMode, TargetDir";

    // Lengths of the varchar and varbinary columns of the CREATE TABLE statements.
    private static readonly Dictionary<string, int> mMaxLengths = new()
    {
        ["RepoUrl"] = 512, ["Channel"] = 32, ["ZipName"] = 512, ["FileName"] = 512, ["FileType"] = 32,
        ["Version"] = 32, ["UpdateMode"] = 32, ["TargetDir"] = 32, ["Chunk"] = 4096,
    };

    private static readonly Column[] mListColumns =
    [
        new("Id", ColumnType.Int), new("RepoUrl", ColumnType.NVarChar, 512), new("Channel", ColumnType.NVarChar, 32),
        new("AppId", ColumnType.Int), new("OptId", ColumnType.Int), new("ZipName", ColumnType.NVarChar, 512),
        new("ZipSize", ColumnType.BigInt), new("FileName", ColumnType.NVarChar, 512), new("FileType", ColumnType.NVarChar, 32),
        new("Version", ColumnType.NVarChar, 32), new("DateTime", ColumnType.DateTime), new("FileSize", ColumnType.BigInt),
        new("UpdateMode", ColumnType.NVarChar, 32), new("TargetDir", ColumnType.NVarChar, 32),
    ];

    private readonly SqliteConnection mConnection;
    private SqliteTransaction? mTransaction;
    private Dictionary<string, object?> mParameters = new();

    public Store(string path)
    {
        mConnection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        mConnection.Open();
    }

    public void Dispose()
    {
        mTransaction?.Dispose();
        mConnection.Dispose();
    }

    public void Begin() => mTransaction = mConnection.BeginTransaction();

    public void Commit()
    {
        mTransaction?.Commit();
        mTransaction = null;
    }

    public void Rollback()
    {
        mTransaction?.Rollback();
        mTransaction = null;
    }

    /// <summary>
    /// Runs one of the updater's statements with the values of its parameters (names without @).
    /// </summary>
    public List<StatementResult> Execute(string sql, Dictionary<string, object?> parameters)
    {
        mParameters = parameters;
        string text = Normalize(sql);
        try
        {
            if (text == Normalize(UpdateDatabaseSql))
            {
                // Text columns compare case-insensitively, as with SQL Server's default collation.
                Run("CREATE TABLE IF NOT EXISTS RepoFile (Id INTEGER PRIMARY KEY AUTOINCREMENT, RepoUrl TEXT NOT NULL COLLATE NOCASE, " +
                    "Channel TEXT NOT NULL COLLATE NOCASE DEFAULT 'release', AppId INTEGER NOT NULL, OptId INTEGER NOT NULL, " +
                    "ZipName TEXT NOT NULL COLLATE NOCASE, ZipSize INTEGER NOT NULL, FileName TEXT NOT NULL COLLATE NOCASE, " +
                    "FileType TEXT NOT NULL COLLATE NOCASE, Version TEXT NOT NULL COLLATE NOCASE, DateTime TEXT NOT NULL, " +
                    "FileSize INTEGER NOT NULL, UpdateMode TEXT NOT NULL COLLATE NOCASE, TargetDir TEXT NOT NULL COLLATE NOCASE)");
                Run("CREATE TABLE IF NOT EXISTS RepoFileChunk (Id INTEGER PRIMARY KEY AUTOINCREMENT, RepoFileId INTEGER NOT NULL, Chunk BLOB NOT NULL)");
                return [];
            }
            if (text == Normalize(FindFileSql))
            {
                Column[] columns = [new("Id", ColumnType.Int), new("Skip", ColumnType.Int)];
                return [Query(columns, "SELECT Id, CASE WHEN ZipSize = @ZipSize AND Version = @Version AND DateTime = @DateTime AND FileSize = @FileSize THEN 1 ELSE 0 END " +
                    "FROM RepoFile WHERE RepoUrl = @RepoUrl AND Channel = @Channel AND AppId = @AppId AND OptId = @OptId AND ZipName = @ZipName " +
                    "AND FileName = @FileName AND FileType = @FileType AND TargetDir = @TargetDir")];
            }
            if (text == Normalize(StoreFileSql))
            {
                long id = Convert.ToInt64(Value("RepoFileId", "RepoFileId"));
                string[] names = RepoFileColumns.Split(", ");
                foreach (string name in names.Where(n => n != "ZipSize"))
                    Value(name, name);
                ushort command = id == 0 ? Insert : Update;
                long count = id == 0
                    ? Run($"INSERT INTO RepoFile ({RepoFileColumns}) VALUES ({string.Join(", ", names.Select(n => n == "ZipSize" ? "0" : "@" + n))})")
                    : Run($"UPDATE RepoFile SET {string.Join(", ", names.Select(n => n == "ZipSize" ? "ZipSize = 0" : $"{n} = @{n}"))} WHERE Id = @RepoFileId");
                if (id == 0)
                    id = (long)Scalar("SELECT last_insert_rowid()")!;
                return [new(count, command), new(1, Select, [new("", ColumnType.Int)], [[id]])];
            }
            if (text == Normalize(DeleteChunksSql))
                return [new(Run("DELETE FROM RepoFileChunk WHERE RepoFileId = @RepoFileId"), Delete)];
            if (text == Normalize(InsertChunkSql))
            {
                Value("RepoFileId", "RepoFileId");
                Value("Chunk", "Chunk");
                return [new(Run("INSERT INTO RepoFileChunk (RepoFileId, Chunk) VALUES (@RepoFileId, @Chunk)"), Insert)];
            }
            if (text == Normalize(SetZipSizeSql))
            {
                Value("ZipSize", "ZipSize");
                return [new(Run("UPDATE RepoFile SET ZipSize = @ZipSize WHERE Id = @Id"), Update)];
            }
            if (text == Normalize(ListFilesSql))
                return [Query(mListColumns, $"SELECT Id, {RepoFileColumns} FROM RepoFile WHERE RepoUrl = @RepoUrl AND Channel = @Channel")];
            if (text == Normalize(DeleteFileSql))
                return [new(Run("DELETE FROM RepoFileChunk WHERE RepoFileId = @RepoFileId"), Delete), new(Run("DELETE FROM RepoFile WHERE Id = @RepoFileId"), Delete)];
        }
        catch (SqliteException e) when (NoSuchTable().Match(e.Message) is { Success: true } match)
        {
            throw new SqlError(208, $"Invalid object name '{match.Groups[1].Value}'.");
        }
        catch (Exception e) when (e is not SqlError)
        {
            throw new SqlError(50000, e.Message);
        }
        throw new SqlError(50000, "The stand-in does not run this statement: " + (text.Length > 200 ? text[..200] + "..." : text));
    }

    private static string Normalize(string sql) => Whitespace().Replace(sql, " ").Trim();

    /// <summary>
    /// Checks a value bound to a NOT NULL column as SQL Server would: present, not null, not too long.
    /// </summary>
    private object Value(string parameter, string column)
    {
        object? value = Parameter(parameter);
        if (value == null)
            throw new SqlError(515, $"Cannot insert the value NULL into column '{column}'; column does not allow nulls.");
        int length = value switch { string s => s.Length, byte[] b => b.Length, _ => 0 };
        if (mMaxLengths.TryGetValue(column, out int maxLength) && length > maxLength)
            throw new SqlError(2628, $"String or binary data would be truncated in column '{column}'. Truncated value: '{(value is string s ? s[..maxLength] : "")}'.");
        return value;
    }

    private object? Parameter(string name)
    {
        if (!mParameters.TryGetValue(name, out object? value))
            throw new SqlError(8178, $"The parameterized query expects the parameter '@{name}', which was not supplied.");
        return value;
    }

    private SqliteCommand Command(string sql)
    {
        SqliteCommand command = mConnection.CreateCommand();
        command.CommandText = sql;
        command.Transaction = mTransaction;
        foreach (Match match in ParameterName().Matches(sql))
            if (!command.Parameters.Contains("@" + match.Groups[1].Value))
            {
                object? value = Parameter(match.Groups[1].Value);
                command.Parameters.AddWithValue("@" + match.Groups[1].Value, value is TdsDateTime d ? d.ToText() : value ?? DBNull.Value);
            }
        return command;
    }

    private int Run(string sql)
    {
        using SqliteCommand command = Command(sql);
        return command.ExecuteNonQuery();
    }

    private object? Scalar(string sql)
    {
        using SqliteCommand command = Command(sql);
        return command.ExecuteScalar();
    }

    private StatementResult Query(Column[] columns, string sql)
    {
        using SqliteCommand command = Command(sql);
        using SqliteDataReader reader = command.ExecuteReader();
        List<object?[]> rows = new();
        while (reader.Read())
            rows.Add(columns.Select((c, i) => c.Type == ColumnType.DateTime ? TdsDateTime.FromText(reader.GetString(i)) : reader.GetValue(i)).ToArray());
        return new(rows.Count, Select, columns, rows);
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    [GeneratedRegex(@"@(\w+)")]
    private static partial Regex ParameterName();

    [GeneratedRegex(@"no such table: (\w+)")]
    private static partial Regex NoSuchTable();
}
