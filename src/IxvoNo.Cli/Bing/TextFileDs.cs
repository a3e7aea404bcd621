/*
 * Keeps file paths and their text content as rows of an SQLite table "Files", with the rowid
 * exposed as the entity's Iid. A nested Factory turns a path into a native path, creates the
 * parent folder and opens the connection that the store then owns. InitTable has to run before the
 * other calls on a new file. SetParameters and ReadEntity map the entity to and from the columns
 * by name and by ordinal.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using IxvoNo.Internal.File;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.Bing;

public class TextFileDs : ITextFileDs
{
    private Microsoft.Data.Sqlite.SqliteConnection? _conn;
    /// <summary>
    /// Unlike entry tables that leave rowid out, this list includes it, so the entity's Iid is
    /// written as the rowid. A null Iid binds NULL, for which SQLite chooses a new rowid.
    /// </summary>
    private static readonly string[] Columns = [@"rowid", @"FilePath", @"Content"];

    public TextFileDs(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        _conn = conn;
    }

    private Microsoft.Data.Sqlite.SqliteConnection Conn
    {
        get => _conn ?? throw new InvalidOperationException("Db not open");
    }

    public int Count()
    {
        return SqliteHelper.QueryScalar<int>(Conn, @"SELECT COUNT(*) FROM ""Files""");
    }

    public IEnumerable<TextFileEntity> FindAll()
    {
        // Ordinals 0 to 2 in this select are the positions that ReadEntity reads.
        return SqliteHelper.Query(Conn, @"SELECT rowid, ""FilePath"", ""Content"" FROM ""Files""", ReadEntity);
    }

    public TextFileEntity? FindByIid(long iid)
    {
        return SqliteHelper.QuerySingle(Conn, @"SELECT rowid, ""FilePath"", ""Content"" FROM ""Files"" WHERE rowid = @iid LIMIT 1", ReadEntity, ("iid", iid));
    }

    public void InitTable()
    {
        // There is no index or unique constraint, so nothing here stops two rows from having the
        // same FilePath.
        SqliteHelper.ExecuteAll(Conn, @"CREATE TABLE IF NOT EXISTS ""Files"" (""FilePath"", ""Content"")");
    }

    public TextFileEntity CreateOrUpdate(TextFileEntity entity)
    {
        SqliteHelper.RunInTransaction(Conn, conn =>
        {
            using var cmd = SqliteHelper.CreateInsertCommand(conn, "Files", Columns);
            SetParameters(cmd, entity);
            cmd.ExecuteNonQuery();
        });
        // The entity comes back unchanged, so an Iid that was null stays null.
        return entity;
    }

    public bool CreateOrUpdateAll(IEnumerable<TextFileEntity> entities)
    {
        SqliteHelper.RunInTransaction(Conn, conn =>
        {
            // All rows share one command and one transaction, and the method returns true unless
            // an exception escapes.
            using var cmd = SqliteHelper.CreateInsertCommand(conn, "Files", Columns);
            foreach (var entity in entities)
            {
                SetParameters(cmd, entity);
                cmd.ExecuteNonQuery();
            }
        });
        return true;
    }

    public void Vacuum()
    {
        SqliteHelper.ExecuteAll(Conn, "VACUUM");
    }

    private static void SetParameters(Microsoft.Data.Sqlite.SqliteCommand cmd, TextFileEntity entity)
    {
        // The Iid is bound to "@rowid", so an existing Iid sets the row's id explicitly.
        cmd.Parameters[@"@rowid"].Value = entity.Iid ?? (object)DBNull.Value;
        cmd.Parameters[@"@FilePath"].Value = entity.FilePath ?? (object)DBNull.Value;
        cmd.Parameters[@"@Content"].Value = entity.Content ?? (object)DBNull.Value;
    }

    private static TextFileEntity ReadEntity(Microsoft.Data.Sqlite.SqliteDataReader reader)
    {
        var b = new TextFileEntity.Builder();
        // rowid is read back into Iid, which gives a round trip through FindByIid.
        b.Iid = reader.IsDBNull(0) ? null : reader.GetInt64(0);
        b.FilePath = reader.IsDBNull(1) ? null : reader.GetString(1);
        b.Content = reader.IsDBNull(2) ? null : reader.GetString(2);
        return b.Build();
    }

    public void Dispose()
    {
        _conn?.Dispose();
        // Clearing the field makes later calls fail fast through Conn.
        _conn = null;
    }
    public class Factory : ITextFileDsFactory
    {
        private readonly IFileStore _fileStore;

        public Factory(IServiceProvider ioC)
        {
            _fileStore = ioC.GetRequiredService<IFileStore>();
        }

        public ITextFileDs CreateDs(string dbFilePath)
        {
            var nativePath = _fileStore.NativePath(dbFilePath);
            var folder = System.IO.Path.GetDirectoryName(nativePath);
            if (folder != null)
            {
                // The folder must exist before SqliteHelper.Open creates the file in it.
                _fileStore.EnsureFolderExists(folder);
            }
            return new TextFileDs(SqliteHelper.Open(nativePath, false));
        }
    }
}
