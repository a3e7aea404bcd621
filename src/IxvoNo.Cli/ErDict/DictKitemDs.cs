/*
 * Stores dictionary items as rows of a SQLite table named Kitems, with one column per entity field
 * and the built-in rowid serving as the entity's Iid. The Factory maps a store path to a native
 * path, makes sure its folder exists and opens a writable connection, which DictKitemDs then owns.
 * Callers run InitTable first so the table and its two lookup indexes exist. Once the connection
 * is null after Dispose, reads give zero, empty or null, writes are skipped, and InitTable throws.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using IxvoNo.Internal.File;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.ErDict;

public class DictKitemDs : IDictKitemDs, IDisposable
{
  /// <summary>
  /// Null after Dispose, and every method checks it first.
  /// </summary>
  private SqliteConnection? _conn;

  internal DictKitemDs(SqliteConnection conn)
  {
    _conn = conn;
  }

  /// <summary>
  /// Column order here fixes the reader indexes in ReadEntity: rowid is 0, Id is 1, and so on
  /// through N at 6.
  /// </summary>
  const string SelectColumns = "rowid, \"Id\", \"R\", \"Q\", \"P\", \"A\", \"N\"";

  public int Count()
  {
    if (_conn == null)
      return 0;
    return SqliteHelper.QueryScalar<int>(_conn, "SELECT COUNT(*) FROM \"Kitems\"");
  }

  public IEnumerable<DictKitemEntity> FindAll()
  {
    return _conn == null
      ? []
      : SqliteHelper.Query(_conn, $"SELECT {SelectColumns} FROM \"Kitems\"", ReadEntity);
  }

  /// <summary>
  /// Q has only a plain index, so several rows may share a question, and with no ORDER BY the LIMIT
  /// 1 does not fix which of them is returned.
  /// </summary>
  public DictKitemEntity? FindOneByQuestion(string question)
  {
    return _conn == null
      ? null
      : SqliteHelper.QuerySingle(_conn,
        $"SELECT {SelectColumns} FROM \"Kitems\" WHERE \"Q\" = @question LIMIT 1",
        ReadEntity,
        ("question", question));
  }

  /// <summary>
  /// The same holds for Id, whose index is not unique either.
  /// </summary>
  public DictKitemEntity? FindOneById(string id)
  {
    return _conn == null
      ? null
      : SqliteHelper.QuerySingle(_conn,
        $"SELECT {SelectColumns} FROM \"Kitems\" WHERE \"Id\" = @id LIMIT 1",
        ReadEntity,
        ("id", id));
  }

  public DictKitemEntity? FindByIid(long iid)
  {
    return _conn == null
      ? null
      : SqliteHelper.QuerySingle(_conn,
        $"SELECT {SelectColumns} FROM \"Kitems\" WHERE rowid = @iid LIMIT 1",
        ReadEntity,
        ("iid", iid));
  }

  public void InitTable()
  {
    if (_conn == null)
      throw new InvalidOperationException("Db not open");
    SqliteHelper.ExecuteAll(_conn,
      "CREATE TABLE IF NOT EXISTS \"Kitems\" (\"Id\" TEXT, \"R\" TEXT, \"Q\" TEXT, \"P\" TEXT, \"A\" TEXT, \"N\" TEXT);" +
      "CREATE INDEX IF NOT EXISTS idx_kitems_id ON \"Kitems\"(\"Id\");" +
      "CREATE INDEX IF NOT EXISTS idx_kitems_q ON \"Kitems\"(\"Q\");");
  }

  /// <summary>
  /// Replaces only on a rowid clash. An Iid of 5 overwrites the row with rowid 5, while a null Iid
  /// makes SQLite assign a new rowid that is not written back, so the returned entity is the
  /// argument unchanged.
  /// </summary>
  public DictKitemEntity? CreateOrUpdate(DictKitemEntity entity)
  {
    if (_conn == null)
      return null;
    SqliteHelper.Execute(_conn,
      "INSERT OR REPLACE INTO \"Kitems\" (rowid, \"Id\", \"R\", \"Q\", \"P\", \"A\", \"N\") VALUES (@iid, @id, @r, @q, @p, @a, @n)",
      ("iid", entity.Iid.HasValue ? (object)entity.Iid.Value : DBNull.Value),
      ("id", entity.Id ?? (object)DBNull.Value),
      ("r", entity.Rid ?? (object)DBNull.Value),
      ("q", entity.Question ?? (object)DBNull.Value),
      ("p", entity.Phonetic ?? (object)DBNull.Value),
      ("a", entity.Answer ?? (object)DBNull.Value),
      ("n", entity.Notes ?? (object)DBNull.Value));
    return entity;
  }

  public bool CreateOrUpdateAll(IEnumerable<DictKitemEntity> entities)
  {
    if (_conn == null)
      return false;
    // Each parameter below is addressed as @ followed by one of these names, so the two lists must
    // stay in step.
    var cols = new[] { "rowid", "Id", "R", "Q", "P", "A", "N" };
    SqliteHelper.RunInTransaction(_conn, conn =>
    {
      // One command is reused for every entity, and only its parameter values change per row.
      using var command = SqliteHelper.CreateInsertCommand(conn, "Kitems", cols);
      foreach (var e in entities)
      {
        command.Parameters["@rowid"].Value = e.Iid.HasValue ? (object)e.Iid.Value : DBNull.Value;
        command.Parameters["@Id"].Value = e.Id ?? (object)DBNull.Value;
        command.Parameters["@R"].Value = e.Rid ?? (object)DBNull.Value;
        command.Parameters["@Q"].Value = e.Question ?? (object)DBNull.Value;
        command.Parameters["@P"].Value = e.Phonetic ?? (object)DBNull.Value;
        command.Parameters["@A"].Value = e.Answer ?? (object)DBNull.Value;
        command.Parameters["@N"].Value = e.Notes ?? (object)DBNull.Value;
        command.ExecuteNonQuery();
      }
    });
    // True only means the connection was open, not how many rows were written.
    return true;
  }

  public void Vacuum()
  {
    if (_conn == null)
      return;
    SqliteHelper.ExecuteAll(_conn, "VACUUM");
  }

  private static DictKitemEntity ReadEntity(SqliteDataReader reader)
  {
    var builder = new DictKitemEntity.Builder
    {
      Iid = reader.IsDBNull(0) ? (long?)null : reader.GetInt64(0),
      Id = reader.IsDBNull(1) ? null : reader.GetString(1),
      Rid = reader.IsDBNull(2) ? null : reader.GetString(2),
      Question = reader.IsDBNull(3) ? null : reader.GetString(3),
      Phonetic = reader.IsDBNull(4) ? null : reader.GetString(4),
      Answer = reader.IsDBNull(5) ? null : reader.GetString(5),
      Notes = reader.IsDBNull(6) ? null : reader.GetString(6)
    };
    return builder.Build();
  }

  public void Dispose()
  {
    _conn?.Dispose();
    // Clearing the field sends later calls down the closed-connection paths instead of touching a
    // disposed connection.
    _conn = null;
  }

  public class Factory : IDictKitemDsFactory
  {
    private readonly IFileStore _fileStore;

    public Factory(IServiceProvider ioC)
    {
      _fileStore = ioC.GetRequiredService<IFileStore>();
    }

    public IDictKitemDs CreateDs(string dbFilePath)
    {
      var nativePath = _fileStore.NativePath(dbFilePath);
      // GetDirectoryName gives null for a root path, and then no folder is created.
      var parentPath = Path.GetDirectoryName(nativePath);
      if (parentPath != null)
      {
        _fileStore.EnsureFolderExists(parentPath);
      }
      // The returned DictKitemDs owns this connection and disposes it.
      var conn = SqliteHelper.Open(nativePath, read_only: false);
      return new DictKitemDs(conn);
    }
  }
}
