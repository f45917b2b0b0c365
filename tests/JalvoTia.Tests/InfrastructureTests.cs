/*
 * Checks the SQLite-backed repositories against real database files in a TempFolder. It covers the
 * account round trip and the stable installation id, including after the file is reopened. It also
 * covers the null results for missing or malformed stored values and the history's newest-first
 * listing with a limit. The last test checks how SqliteDatabase reports bad SQL and unsupported
 * parameter types.
 */
using JalvoTia.Core.Models;
using JalvoTia.Infrastructure.Repositories;
using JalvoTia.Infrastructure.Sqlite;

namespace JalvoTia.Tests;

public class InfrastructureTests
{
    [Fact]
    public void Settings_round_trip_installation_id_and_missing_or_broken_values()
    {
        using var temp = new TempFolder();
        var file = temp.File("jalvotia.db");
        var account = new SipAccountSettings
        {
            Server = "pbx.local", Extension = "200", DisplayName = "Recepção", Port = 5070,
            Transport = SipTransport.Tls, MediaEncryption = MediaEncryptionMode.Srtp, AutoRegister = false
        };
        string id;
        using (var db = LocalDatabase.Open(file))
        {
            var repo = new SqliteSettingsRepository(db);
            Assert.Null(repo.LoadAccount());
            Assert.Null(repo.GetValue("audio.input"));
            repo.SaveAccount(account);
            Assert.Equal(account, repo.LoadAccount());
            // GetOrCreateInstallationId creates the id once and returns the same value on later
            // calls.
            id = repo.GetOrCreateInstallationId();
            Assert.Equal(id, repo.GetOrCreateInstallationId());
        }
        // Reopening the same file shows that the id and the account are persisted, not just held
        // by the earlier repository.
        using (var db = LocalDatabase.Open(file))
        {
            var repo = new SqliteSettingsRepository(db);
            Assert.Equal(id, repo.GetOrCreateInstallationId());
            Assert.Equal(account, repo.LoadAccount());
            // LoadAccount reads the JSON stored under sip.account. Malformed text there makes it
            // return null instead of throwing.
            repo.SetValue("sip.account", "{not json");
            Assert.Null(repo.LoadAccount());
        }
    }

    [Fact]
    public void History_adds_lists_newest_first_within_limit_and_clears()
    {
        using var temp = new TempFolder();
        using var db = LocalDatabase.Open(temp.File("h.db"));
        var repo = new SqliteCallHistoryRepository(db);
        var start = new DateTimeOffset(2026, 1, 1, 10, 0, 0, TimeSpan.Zero);
        // Entry i starts i minutes after start and lasts i seconds, and the ids returned by Add
        // increase.
        var ids = Enumerable.Range(0, 3).Select(i => repo.Add(new CallHistoryEntry
        {
            Number = "20" + i, Outcome = CallOutcome.Missed, Direction = CallDirection.Incoming,
            StartedAt = start.AddMinutes(i), Duration = TimeSpan.FromSeconds(i)
        })).ToList();
        Assert.True(ids[0] < ids[1] && ids[1] < ids[2]);

        // With a limit of 2 out of 3 rows, only the two latest come back, newest first: 202, then
        // 201.
        var recent = repo.GetRecent(2);
        Assert.Equal(["202", "201"], recent.Select(e => e.Number));
        Assert.Equal(start.AddMinutes(2), recent[0].StartedAt);
        Assert.Equal(TimeSpan.FromSeconds(2), recent[0].Duration);
        Assert.Equal(CallOutcome.Missed, recent[0].Outcome);
        Assert.Equal(CallDirection.Incoming, recent[0].Direction);

        repo.Clear();
        Assert.Empty(repo.GetRecent());
    }

    [Fact]
    public void Database_reports_sqlite_errors_and_unsupported_parameters()
    {
        using var temp = new TempFolder();
        using var db = new SqliteDatabase(temp.File("e.db"));
        // Bad SQL surfaces as SqliteException carrying the engine's syntax error text.
        var ex = Assert.Throws<SqliteException>(() => db.Execute("SELEC 1;"));
        Assert.Contains("syntax error", ex.Message);
        // A double parameter (1.5) is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => db.Query("SELECT ?;", r => r.GetInt64(0), 1.5));
    }
}
