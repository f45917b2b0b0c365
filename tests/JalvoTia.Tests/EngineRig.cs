/*
 * Builds the object graph the engine tests run on: a SQLite database in a TempFolder, the settings
 * and history repositories over it, a LinphoneSipEngine keeping its data and logs in the same
 * folder, and a CallSessionManager tied to the engine, history and a settable TestClock. Helpers
 * pump the engine by hand, start it registered, dial and answer, and concatenate every log file.
 * Dispose tears things down in the reverse of construction order.
 */
using JalvoTia.Core.Abstractions;
using JalvoTia.Core.Models;
using JalvoTia.Core.Services;
using JalvoTia.Infrastructure.Repositories;
using JalvoTia.Infrastructure.Sqlite;
using JalvoTia.Sip.Linphone;

// The Linphone factory and logging service are process-wide: tests that start an engine run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalvoTia.Tests;

/// <summary>
/// Now only changes when a test sets it, so durations are exact.
/// </summary>
public sealed class TestClock : IClock
{
    public DateTimeOffset Now { get; set; } = new(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);
}

/// <summary>
/// The engine and call manager joined as App.OnStartup joins them: SQLite in a temporary folder and
/// LinphoneSipEngine on the stand-in SDK.
/// </summary>
public class EngineRig : IDisposable
{
    public static readonly SipAccountSettings Account = new() { Server = "pbx.local", Extension = "200" };
    public const string Password = "s3nh4-forte";

    public readonly TempFolder Temp = new();
    public readonly SqliteDatabase Db;
    public readonly SqliteSettingsRepository Settings;
    public readonly SqliteCallHistoryRepository History;
    public readonly TestClock Clock = new();
    public readonly LinphoneSipEngine Engine;
    public readonly CallSessionManager Manager;

    public EngineRig(int maxCalls = 8)
    {
        Db = LocalDatabase.Open(Temp.File("jalvotia.db"));
        Settings = new SqliteSettingsRepository(Db);
        History = new SqliteCallHistoryRepository(Db);
        Engine = new LinphoneSipEngine(new LinphoneEngineOptions
        {
            DataDirectory = Temp.File("sip"), LogDirectory = Temp.File("logs"), UserAgentVersion = "1.0.0"
        });
        Manager = new CallSessionManager(Engine, History, Clock,
            () => Settings.LoadAccount() ?? new SipAccountSettings(), maxCalls);
    }

    /// <summary>
    /// This is the most recently created core, so it exists only once the engine has been started.
    /// </summary>
    public Linphone.Core Core => Linphone.Factory.Instance.LastCreatedCore!;

    /// <summary>The far side's end of the newest live call.</summary>
    public Linphone.Call LastRemote => Core.Calls.Last();

    public void StartRegistered(SipAccountSettings? account = null)
    {
        // The account is saved before Start so the manager's delegate and the engine see the same
        // account.
        Settings.SaveAccount(account ?? Account);
        Engine.Start(account ?? Account, Password);
        // Two iterations take registration from Registering to Connected.
        Iterate(2);
    }

    public void Iterate(int times = 1)
    {
        for (var i = 0; i < times; i++) Engine.Iterate();
    }

    public CallSession DialAnswered(string number)
    {
        var call = Manager.Dial(number);
        Iterate(2);
        // Answers on the far side of the newest live call, which is the one just dialed.
        LastRemote.RemoteAnswer();
        return call;
    }

    public string ReadLog() => string.Concat(Directory.GetFiles(Temp.File("logs")).Select(f =>
    {
        // FileShare.ReadWrite lets the file be read while the engine may still hold it open for
        // writing.
        using var reader = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }));

    public virtual void Dispose()
    {
        // The manager is disposed before the engine it uses, and the database before its folder is
        // deleted.
        Manager.Dispose();
        Engine.Dispose();
        Db.Dispose();
        Temp.Dispose();
    }
}
