/*
 * Keeps product settings as key/value text rows: the SIP account as one JSON string under its own
 * key, and an installation id generated once. GetValue and SetValue are the shared read and upsert
 * that the typed methods build on.
 */
using System.Text.Json;
using JalvoTia.Core.Abstractions;
using JalvoTia.Core.Models;

namespace JalvoTia.Infrastructure.Repositories;

/// <summary> Configurações do produto, em pares chave/valor no SQLite. </summary>
public sealed class SqliteSettingsRepository : ISettingsRepository
{
    private readonly Sqlite.SqliteDatabase _db;
    private const string AccountKey = "sip.account";
    private const string InstallationKey = "installation.id";

    public SqliteSettingsRepository(Sqlite.SqliteDatabase db)
    {
        _db = db;
    }

    public SipAccountSettings? LoadAccount()
    {
        var raw = GetValue(AccountKey);
        // A missing, empty or whitespace-only value means no account is configured, and malformed
        // JSON also returns null instead of throwing.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            return JsonSerializer.Deserialize<SipAccountSettings>(raw, Json);
        }
        catch (JsonException)
        {
            return null; // dado inválido, nunca derrubar o softphone por ele
        }
    }

    public void SaveAccount(SipAccountSettings settings) =>
        SetValue(AccountKey, JsonSerializer.Serialize(settings, Json));

    public string GetOrCreateInstallationId()
    {
        var existing = GetValue(InstallationKey);
        // The first call stores a new GUID in "D" form (36 characters with hyphens), and later
        // calls return that stored value.
        if (!string.IsNullOrWhiteSpace(existing)) return existing;
        var id = Guid.NewGuid().ToString("D");
        SetValue(InstallationKey, id);
        return id;
    }

    public string? GetValue(string key) =>
        _db.Query("SELECT value FROM settings WHERE key = ?;", r => r.GetString(0), key).FirstOrDefault();

    /// <summary>
    /// This is an upsert: an existing key has its value replaced instead of failing on the primary
    /// key.
    /// </summary>
    public void SetValue(string key, string value) =>
        _db.Execute("INSERT INTO settings(key, value) VALUES(?, ?) ON CONFLICT(key) DO UPDATE SET value = excluded.value;",
            key, value);

    /// <summary>
    /// Enums are written as their names rather than numbers, and the JSON is compact.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };
}
