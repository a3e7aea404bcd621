/*
 * Assigns sequential integer ids to distinct (title, member-of) pairs in memory, then writes every
 * pair to a SQLite table. Init drops and recreates that table, so Init should run before Save.
 */
using Microsoft.Data.Sqlite;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.Gutenberg;

public class SubjectTable
{
  public const string IidCol = "Iid";
  public const string TitleCol = "Title";
  public const string MemberOfCol = "MemberOf";

  private readonly SqliteConnection _conn;
  private readonly string _tableName;
  /// <summary>
  /// Maps each pair to its id; _currentIid holds the last id issued, so ids start at 1.
  /// </summary>
  private readonly Dictionary<(string, string), int /*Iid*/> _iidsByKey = [];
  private int _currentIid;

  public SubjectTable(SqliteConnection conn, string tableName)
  {
    _conn = conn;
    _tableName = tableName;
  }

  public void Init()
  {
    SqliteHelper.ExecuteAll(_conn,
      $"DROP TABLE IF EXISTS \"{_tableName}\";" +
      $"CREATE TABLE \"{_tableName}\" (" +
      $"\"{IidCol}\" INTEGER PRIMARY KEY, " +
      $"\"{TitleCol}\" TEXT, " +
      $"\"{MemberOfCol}\" TEXT)");
  }

  /// <summary>
  /// Returns one id per distinct pair, in first-seen order: on a fresh table, [(A,x),(B,y),(A,x)]
  /// gives [1,2], and a later call with [(B,y)] gives [2].
  /// </summary>
  public IReadOnlyList<int> Add(IReadOnlyList<(string, string)> subjects)
  {
    var result = new List<int>();
    foreach (var subject in subjects.Distinct())
    {
      if (!_iidsByKey.TryGetValue(subject, out var iid))
      {
        iid = ++_currentIid;
        _iidsByKey.Add(subject, iid);
      }
 
      result.Add(iid);
    }
    return result;
  }

  public void Save()
  {
    foreach ((var key, var iid) in _iidsByKey)
    {
      var e = new SubjectEntity
      {
        Iid = iid,
        Title = key.Item1,
        MemberOf = key.Item2
      };
      // A null title or member-of is stored as SQL NULL.
      _ = SqliteHelper.Execute(_conn,
        $"INSERT OR REPLACE INTO \"{_tableName}\" (\"{IidCol}\",\"{TitleCol}\",\"{MemberOfCol}\") " +
        "VALUES (@Iid, @Title, @MemberOf)",
        (IidCol, e.Iid),
        (TitleCol, (object?)e.Title ?? DBNull.Value),
        (MemberOfCol, (object?)e.MemberOf ?? DBNull.Value)
      );
    }
  }
}
