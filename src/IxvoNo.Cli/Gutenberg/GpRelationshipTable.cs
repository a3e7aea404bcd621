/*
 * Keeps a set of integer pairs, grouped by Iid1, in a dictionary with no repeats, and writes them
 * to a two-column SQLite table named at construction. Init must run before Save, because it drops
 * and recreates the table with a unique index on the pair. CountIid1 answers from memory, while
 * QueryIids1 reads the saved table.
 */
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.Gutenberg;

using SqliteConnection = Microsoft.Data.Sqlite.SqliteConnection;

public class GpRelationshipTable(SqliteConnection conn, string tableName)
{
    public const string Iid1Col = "Iid1";
    public const string Iid2Col = "Iid2";

    private readonly SqliteConnection _conn = conn;
    private readonly string _tableName = tableName;

    /// <summary>
    /// Maps each Iid1 to its Iid2 values; the HashSet drops repeats, so Add(1,[5,5,6]) then
    /// Add(1,[6,7]) holds {5,6,7}.
    /// </summary>
    private readonly
        Dictionary<int, HashSet<int>> _dictionary = [];

    public void Init()
    {
        SqliteHelper.ExecuteAll(_conn,
            $"DROP TABLE IF EXISTS \"{_tableName}\";" +
            $"CREATE TABLE \"{_tableName}\" (" +
            $"\"{Iid1Col}\" INTEGER, " +
            $"\"{Iid2Col}\" INTEGER);" +
            $"CREATE UNIQUE INDEX " +
            $"\"{_tableName}_{Iid1Col}_{Iid2Col}\" " +
            $"ON \"{_tableName}\"(\"{Iid1Col}\",\"{Iid2Col}\")");
    }

    public void Add(int iid1, IReadOnlyList<int> iids2)
    {
        if (!_dictionary.TryGetValue(iid1, out var hashSet))
        {
            hashSet = [];
            // An empty iids2 list still creates the key.
            _dictionary.Add(iid1, hashSet);
        }

        foreach (var iid2 in iids2)
            hashSet.Add(iid2);
    }

    public void Save()
    {
        foreach (var kv in _dictionary)
        {
            var iid1 = kv.Key;
            foreach (var iid2 in kv.Value)
            {
                // The parameter names come from the column constants, so @Iid1 and @Iid2 must
                // match them. Together with the unique index, INSERT OR REPLACE makes a second
                // Save add no duplicate rows, because the in-memory pairs are not cleared.
                SqliteHelper.Execute(_conn,
                    $"INSERT OR REPLACE INTO \"{_tableName}\" " +
                    $"(\"{Iid1Col}\",\"{Iid2Col}\") " +
                    $"VALUES (@Iid1, @Iid2)",
                    (Iid1Col, iid1),
                    (Iid2Col, iid2));
            }
        }
    }

    /// <summary>
    /// Counts in-memory keys whose set contains iid2, so it reflects pairs added even if Save has
    /// not run.
    /// </summary>
    public int CountIid1(int iid2)
        => _dictionary.Count(x => x.Value.Contains(iid2));

    public List<int> QueryIids1(int iid2)
        => SqliteHelper.Query(_conn,
            $"SELECT \"{Iid1Col}\" FROM \"{_tableName}\" " +
            $"WHERE \"{Iid2Col}\" = @Iid2",
            r => r.GetInt32(0),
            (Iid2Col, iid2));
}
