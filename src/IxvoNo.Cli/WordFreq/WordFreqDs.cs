/*
 * Stores word-frequency entries in one SQLite table, "Entries", through a connection the instance
 * owns. Factory maps the path to a native path, creates the parent folder and opens the
 * connection. InitTable creates the table and its lw index, CreateOrUpdateAll bulk-writes
 * entities, and Count, FindAll and FindOneByLw read rows through ReadEntity. After Dispose the
 * connection is null: reads return 0, empty or null, CreateOrUpdateAll returns false, and
 * InitTable throws.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using IxvoNo.Internal.File;
using IxvoNo.Internal.Sqlite;
using System.Data.Common;

namespace IxvoNo.Cli.WordFreq;

public class WordFreqDs : IWordFreqDs
{
    SqliteConnection? _conn;

    internal WordFreqDs(SqliteConnection conn)
    {
        _conn = conn;
    }

    public class Factory : IWordFreqDsFactory
    {
        readonly IFileStore _fileStore;

        public Factory(IServiceProvider ioC)
        {
            _fileStore = ioC.GetRequiredService<IFileStore>();
        }

        public IWordFreqDs CreateDs(string dbFilePath)
        {
            // GetDirectoryName returns null for a root path, in which case no folder is created.
            var nativePath = _fileStore.NativePath(dbFilePath);
            var dir = Path.GetDirectoryName(nativePath);
            if (dir != null)
            {
                _fileStore.EnsureFolderExists(dir);
            }
            var conn = SqliteHelper.Open(nativePath);
            return new WordFreqDs(conn);
        }
    }

    /// <summary>
    /// The order here must match the reader indexes in ReadEntity: 0 is rowid, 1 is lw and 2 to 7
    /// are the six ratios.
    /// </summary>
    const string SelectColumns = "rowid, \"lw\", \"ratio\", \"cocaRatio\", \"cohaRatio\", \"nowRatio\", \"glowbeRatio\", \"wikiRatio\"";

    public int Count()
    {
        if (_conn == null) return 0;

        return SqliteHelper.QueryScalar<int>(_conn, @"SELECT COUNT(*) FROM ""Entries""");
    }

    public IEnumerable<WordFreqEntity> FindAll()
    {
        if (_conn == null) return [];

        return SqliteHelper.Query(_conn, @"SELECT " + SelectColumns + @" FROM ""Entries""", ReadEntity);
    }

    public WordFreqEntity? FindOneByLw(string lw)
    {
        if (_conn == null) return null;

        // Nothing makes lw unique, so LIMIT 1 returns just one of any rows sharing the word; the
        // lw index serves this lookup.
        return SqliteHelper.QuerySingle(_conn,
            @"SELECT " + SelectColumns + @" FROM ""Entries"" WHERE ""lw"" = @lw LIMIT 1",
            ReadEntity,
            ("lw", lw));
    }

    public void InitTable()
    {
        if (_conn == null)
        {
            throw new InvalidOperationException("Db not open");
        }

        // No key column is declared; the rowid serves as the entity's Iid, and the index on lw
        // serves FindOneByLw.
        var sql = @"CREATE TABLE IF NOT EXISTS ""Entries"" (""lw"" TEXT, ""ratio"" REAL, ""cocaRatio"" REAL, ""cohaRatio"" REAL, ""nowRatio"" REAL, ""glowbeRatio"" REAL, ""wikiRatio"" REAL);"
                + @"CREATE INDEX IF NOT EXISTS idx_entries_lw ON ""Entries""(""lw"");";

        SqliteHelper.ExecuteAll(_conn, sql);
    }

    public bool CreateOrUpdateAll(IEnumerable<WordFreqEntity> entities)
    {
        if (_conn == null) return false;

        // All entities are written in one transaction with one command whose parameter values
        // change per row; a row with an Iid uses it as rowid, a null Iid lets SQLite choose one,
        // and true is returned even for an empty sequence.
        SqliteHelper.RunInTransaction(_conn, conn =>
        {
            using var cmd = SqliteHelper.CreateInsertCommand(conn, "Entries",
                "rowid", "lw", "ratio", "cocaRatio", "cohaRatio", "nowRatio", "glowbeRatio", "wikiRatio");

            foreach (var entity in entities)
            {
                cmd.Parameters["@rowid"].Value = entity.Iid.HasValue ? (object)entity.Iid.Value : DBNull.Value;
                cmd.Parameters["@lw"].Value = entity.Lw ?? (object)DBNull.Value;
                cmd.Parameters["@ratio"].Value = entity.Ratio;
                cmd.Parameters["@cocaRatio"].Value = entity.CocaRatio;
                cmd.Parameters["@cohaRatio"].Value = entity.CohaRatio;
                cmd.Parameters["@nowRatio"].Value = entity.NowRatio;
                cmd.Parameters["@glowbeRatio"].Value = entity.GlowbeRatio;
                cmd.Parameters["@wikiRatio"].Value = entity.WikiRatio;
                cmd.ExecuteNonQuery();
            }
        });

        return true;
    }

    public void Vacuum()
    {
        if (_conn == null) return;

        SqliteHelper.ExecuteAll(_conn, "VACUUM");
    }

    /// <summary>
    /// NULL columns become a null Iid or Lw and 0 for each ratio, so a stored NULL ratio reads back
    /// the same as 0.
    /// </summary>
    static WordFreqEntity ReadEntity(SqliteDataReader reader)
    {
        var builder = new WordFreqEntity.Builder
        {
            Iid = reader.IsDBNull(0) ? null : reader.GetInt64(0),
            Lw = reader.IsDBNull(1) ? null : reader.GetString(1),
            Ratio = reader.IsDBNull(2) ? 0 : reader.GetDouble(2),
            CocaRatio = reader.IsDBNull(3) ? 0 : reader.GetDouble(3),
            CohaRatio = reader.IsDBNull(4) ? 0 : reader.GetDouble(4),
            NowRatio = reader.IsDBNull(5) ? 0 : reader.GetDouble(5),
            GlowbeRatio = reader.IsDBNull(6) ? 0 : reader.GetDouble(6),
            WikiRatio = reader.IsDBNull(7) ? 0 : reader.GetDouble(7),
        };
        return builder.Build();
    }

    public void Dispose()
    {
        // Setting the field to null sends later calls down their null guards, and a second Dispose
        // does nothing.
        _conn?.Dispose();
        _conn = null;
    }
}
