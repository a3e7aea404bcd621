/*
 * Stores string key/value pairs in a SQLite table named Entries, with Key as its primary key. The
 * factory opens the file through the file store and makes sure the table exists. The lexicon then
 * writes batches of KvEntity rows over that connection, which SqliteDs holds and closes on
 * Dispose.
 */
using IxvoNo.Internal.DataStore;
using IxvoNo.Internal.File;
using IxvoNo.Internal.Sqlite;
using Microsoft.Data.Sqlite;

namespace IxvoNo.Lexicon;

public interface IKvSqliteLexiconFactory
{
    KvSqliteLexicon OpenLexicon(string filePath);
}

public class KvSqliteLexiconFactory(IFileStore fileStore) : IKvSqliteLexiconFactory
{
    /// <summary>Opens the lexicon file, creating it and its table when missing.</summary>
    public KvSqliteLexicon OpenLexicon(string filePath)
    {
        var conn = SqliteHelper.Open(fileStore.NativePath(filePath));
        conn.ExecuteAll("CREATE TABLE IF NOT EXISTS \"Entries\" (\"Key\" TEXT PRIMARY KEY, \"Value\" TEXT);");
        return new KvSqliteLexicon(conn);
    }
}

/// <summary>A lexicon kept as a SQLite table of (Key, Value).</summary>
public class KvSqliteLexicon(SqliteConnection conn) : SqliteDs(conn)
{
    /// <summary>Inserts the items in one transaction, replacing those whose key is there already.</summary>
    public void BatchCreateOrUpdate(IEnumerable<KvEntity> items)
    {
        // The items are enumerated inside the transaction, so a lazy sequence runs while it is
        // open. One command is built once, and its parameters are rebound for each item.
        Conn.RunInTransaction(conn =>
        {
            using var cmd = conn.CreateInsertCommand("Entries", "Key", "Value");
            foreach (var item in items)
            {
                cmd.Parameters["@Key"].Value = item.Key;
                // A null Value is stored as SQL NULL, because ADO.NET parameters take DBNull
                // rather than a C# null.
                cmd.Parameters["@Value"].Value = item.Value ?? (object)DBNull.Value;
                cmd.ExecuteNonQuery();
            }
        });
    }
}

public class KvEntity : Entity
{
    public override long? Iid { get; protected set; }

    public string Key { get; private set; } = "";
    public string? Value { get; private set; }

    public class Builder : Builder<KvEntity>
    {
        public override long? Iid { get; set; }

        public string Key { get; set; } = "";
        public string? Value { get; set; }

        public override KvEntity Build()
        {
            var entity = base.Build();
            entity.Key = Key;
            entity.Value = Value;
            return entity;
        }
    }
}
