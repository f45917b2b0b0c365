using JalvoTia.Core.Abstractions;
using JalvoTia.Core.Models;

namespace JalvoTia.Infrastructure.Repositories;

/// <summary> Cria/migra o schema do produto. Idempotente por versão. </summary>
public static class LocalDatabase
{
    public const int SchemaVersion = 1;

    public static Sqlite.SqliteDatabase Open(string path)
    {
        var db = new Sqlite.SqliteDatabase(path);
        // A new database file reports user_version 0, and FirstOrDefault also yields 0 if no row
        // comes back, so both cases run the creation block.
        var current = db.Query("PRAGMA user_version;", r => r.GetInt32(0)).FirstOrDefault();
        if (current < 1)
        {
            db.Execute(@"CREATE TABLE IF NOT EXISTS settings (
    key   TEXT PRIMARY KEY NOT NULL,
    value TEXT NOT NULL
);");
            db.Execute(@"CREATE TABLE IF NOT EXISTS call_history (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    number       TEXT NOT NULL,
    remote_uri   TEXT NOT NULL,
    display_name TEXT NOT NULL,
    direction    INTEGER NOT NULL,
    outcome      INTEGER NOT NULL,
    started_at   INTEGER NOT NULL,   -- Unix ms (UTC)
    duration_ms  INTEGER NOT NULL
);");
            db.Execute("CREATE INDEX IF NOT EXISTS ix_call_history_started ON call_history(started_at DESC);");
            // The version is written last, so a failure in an earlier statement leaves it at 0 and
            // the next open retries; IF NOT EXISTS keeps that retry from failing on tables already
            // created.
            db.Execute($"PRAGMA user_version = {SchemaVersion};");
        }
        return db;
    }
}

/// <summary> Histórico local de chamadas. Zero dependência do SDK de SIP. </summary>
public sealed class SqliteCallHistoryRepository : ICallHistoryRepository
{
    private readonly Sqlite.SqliteDatabase _db;

    public SqliteCallHistoryRepository(Sqlite.SqliteDatabase db)
    {
        _db = db;
    }

    public long Add(CallHistoryEntry entry)
    {
        // Times are stored as UTC Unix milliseconds and durations are cut to whole milliseconds,
        // so 1500.7 ms is saved as 1500.
        return _db.Insert(
            "INSERT INTO call_history(number, remote_uri, display_name, direction, outcome, started_at, duration_ms) " +
            "VALUES (?,?,?,?,?,?,?);",
            entry.Number, entry.RemoteUri, entry.DisplayName,
            (long)entry.Direction, (long)entry.Outcome,
            entry.StartedAt.ToUnixTimeMilliseconds(), (long)entry.Duration.TotalMilliseconds);
    }

    /// <summary>
    /// Newest first, and rows with the same started_at fall back to the larger id, which is the
    /// later insert. limit is clamped to 1..10000, so 0 asks for one row and 50000 for 10000. Times
    /// come back converted to local time.
    /// </summary>
    public IReadOnlyList<CallHistoryEntry> GetRecent(int limit = 200) =>
        _db.Query(
            "SELECT id, number, remote_uri, display_name, direction, outcome, started_at, duration_ms " +
            "FROM call_history ORDER BY started_at DESC, id DESC LIMIT ?;",
            r => new CallHistoryEntry
            {
                Id = r.GetInt64(0),
                Number = r.GetString(1),
                RemoteUri = r.GetString(2),
                DisplayName = r.GetString(3),
                Direction = (CallDirection)r.GetInt32(4),
                Outcome = (CallOutcome)r.GetInt32(5),
                StartedAt = DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(6)).ToLocalTime(),
                Duration = TimeSpan.FromMilliseconds(r.GetInt64(7))
            },
            (long)int.Clamp(limit, 1, 10000));

    public void Clear() => _db.Execute("DELETE FROM call_history;");
}
