/*
 * Holds a subject row and rebuilds it from a SQLite reader using ordinals 0 to 2, with database
 * nulls becoming null.
 */
namespace IxvoNo.Cli.Gutenberg;

public class SubjectEntity
{
    public int Iid { get; set; }
    public string? Title { get; set; }
    public string? MemberOf { get; set; }
}

public class SubjectEntityTableMapping
{
    public static SubjectEntity MapFromReader(
        Microsoft.Data.Sqlite.SqliteDataReader r) =>
        new()
        {
            Iid = r.GetInt32(0),
            Title = r.IsDBNull(1) ? null : r.GetString(1),
            MemberOf = r.IsDBNull(2) ? null : r.GetString(2)
        };
}
