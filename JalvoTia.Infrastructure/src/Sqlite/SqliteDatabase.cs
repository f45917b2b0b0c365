/*
 * Wraps one native SQLite connection with parameterized execute, insert and query helpers. Each
 * call compiles the SQL with Prepare, binds the arguments by position, steps the statement to
 * completion and finalizes it, all under one lock. Query hands each row to a mapping function
 * through SqliteRow, which reads columns straight from the live statement. Dispose clears the
 * handle, and after that Prepare throws ObjectDisposedException.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace JalvoTia.Infrastructure.Sqlite;

/// <summary> Erro ao operar o SQLite, com o texto devolvido pela própria biblioteca. </summary>
public sealed class SqliteException : Exception
{
    public SqliteException(string message) : base(message) { }
}

/// <summary> Leitura de colunas de uma linha já avançada por <c>SqliteDatabase.Query</c>. </summary>
public readonly struct SqliteRow
{
    private readonly IntPtr _stmt;
    /// <summary>
    /// A SqliteRow is valid only while the statement sits on that row; Query finalizes the
    /// statement afterwards, so a row must not be kept past the map call.
    /// </summary>
    internal SqliteRow(IntPtr stmt) => _stmt = stmt;

    public bool IsNull(int col) => SqliteNative.sqlite3_column_type(_stmt, col) == SqliteNative.SQLITE_NULL;
    public long GetInt64(int col) => SqliteNative.sqlite3_column_int64(_stmt, col);
    /// <summary>
    /// Reads the 64-bit value and casts it, so a value outside int range keeps only its low 32
    /// bits.
    /// </summary>
    public int GetInt32(int col) => (int)SqliteNative.sqlite3_column_int64(_stmt, col);

    public string GetString(int col)
    {
        // The text is fetched before its byte count, and the count excludes the terminator; an SQL
        // NULL yields a null pointer and comes back as "".
        var p = SqliteNative.sqlite3_column_text(_stmt, col);
        if (p == IntPtr.Zero) return "";
        var len = SqliteNative.sqlite3_column_bytes(_stmt, col);
        return Marshal.PtrToStringUTF8(p, len);
    }
}

/// <summary>
/// Conexão SQLite sobre a API nativa do sistema (winsqlite3 no Windows).
/// O acesso à conexão é serializado por um lock.
/// </summary>
public sealed class SqliteDatabase : IDisposable
{
    private IntPtr _db;
    private readonly object _gate = new();

    public SqliteDatabase(string path)
    {
        SqliteNative.EnsureLoaded();
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        var rc = SqliteNative.sqlite3_open_v2(Utf8Z(path), out _db,
            SqliteNative.SQLITE_OPEN_READWRITE | SqliteNative.SQLITE_OPEN_CREATE |
            SqliteNative.SQLITE_OPEN_FULLMUTEX, IntPtr.Zero);
        if (rc != SqliteNative.SQLITE_OK)
        {
            // If the open failed but a handle was still allocated, its error text is used and the
            // handle is closed; otherwise only the numeric code is reported.
            var msg = _db != IntPtr.Zero ? LastError() : $"código {rc}";
            if (_db != IntPtr.Zero) SqliteNative.sqlite3_close_v2(_db);
            _db = IntPtr.Zero;
            throw new SqliteException("Não foi possível abrir o banco local: " + msg);
        }

        // Each connection switches to write-ahead logging and turns on foreign key checks before
        // running any other statement from this class.
        Execute("PRAGMA journal_mode=WAL;");
        Execute("PRAGMA foreign_keys=ON;");
    }

    /// <summary> Executa um comando DML/DDL. Retorna o código do SQLite. </summary>
    public int Execute(string sql, params object?[] args)
    {
        lock (_gate)
        {
            var stmt = Prepare(sql, args);
            try
            {
                int rc;
                // Any result rows are stepped through and discarded, and success returns
                // SQLITE_DONE (101).
                do { rc = SqliteNative.sqlite3_step(stmt); } while (rc == SqliteNative.SQLITE_ROW);
                if (rc != SqliteNative.SQLITE_DONE) throw new SqliteException(LastError());
                return rc;
            }
            finally { SqliteNative.sqlite3_finalize(stmt); }
        }
    }

    /// <summary> Executa um INSERT e retorna o id gerado. </summary>
    public long Insert(string sql, params object?[] args)
    {
        lock (_gate)
        {
            // The lock is reentrant, so Execute can take it again. Holding it across both calls
            // keeps another thread's insert from changing the last rowid before it is read.
            Execute(sql, args);
            return SqliteNative.sqlite3_last_insert_rowid(_db);
        }
    }

    /// <summary> Consulta que retorna linhas, mapeadas ainda dentro do laço. </summary>
    public List<T> Query<T>(string sql, Func<SqliteRow, T> map, params object?[] args)
    {
        lock (_gate)
        {
            var stmt = Prepare(sql, args);
            try
            {
                var result = new List<T>();
                int rc;
                while ((rc = SqliteNative.sqlite3_step(stmt)) == SqliteNative.SQLITE_ROW)
                    result.Add(map(new SqliteRow(stmt)));
                if (rc != SqliteNative.SQLITE_DONE) throw new SqliteException(LastError());
                return result;
            }
            finally { SqliteNative.sqlite3_finalize(stmt); }
        }
    }

    private IntPtr Prepare(string sql, object?[] args)
    {
        if (_db == IntPtr.Zero) throw new ObjectDisposedException(nameof(SqliteDatabase));
        // A length of -1 makes SQLite read up to the NUL that Utf8Z appends, and only the first
        // statement in the text is compiled.
        var rc = SqliteNative.sqlite3_prepare_v2(_db, Utf8Z(sql), -1, out var stmt, IntPtr.Zero);
        if (rc != SqliteNative.SQLITE_OK) throw new SqliteException(LastError());

        for (var i = 0; i < args.Length; i++)
        {
            // SQLite numbers parameters from 1, so args[0] binds to the first ?. Booleans become 0
            // or 1, and enums become their underlying integer.
            var idx = i + 1;
            rc = args[i] switch
            {
                null => SqliteNative.sqlite3_bind_null(stmt, idx),
                string s => BindText(stmt, idx, s),
                bool b => SqliteNative.sqlite3_bind_int64(stmt, idx, b ? 1 : 0),
                int n => SqliteNative.sqlite3_bind_int64(stmt, idx, n),
                long n => SqliteNative.sqlite3_bind_int64(stmt, idx, n),
                Enum e => SqliteNative.sqlite3_bind_int64(stmt, idx, Convert.ToInt64(e)),
                _ => throw new ArgumentException("Tipo de parâmetro não suportado: " + args[i]!.GetType().Name)
            };
            if (rc != SqliteNative.SQLITE_OK)
            {
                // The statement is finalized here because the caller never receives it on this
                // path.
                SqliteNative.sqlite3_finalize(stmt);
                throw new SqliteException(LastError());
            }
        }
        return stmt;
    }

    private static int BindText(IntPtr stmt, int idx, string s)
    {
        var bytes = Encoding.UTF8.GetBytes(s);
        // SQLITE_TRANSIENT makes SQLite copy the bytes, so the managed array can be released once
        // the call returns; the explicit length means no terminator is needed.
        return SqliteNative.sqlite3_bind_text(stmt, idx, bytes, bytes.Length, SqliteNative.SQLITE_TRANSIENT);
    }

    private string LastError() =>
        Marshal.PtrToStringUTF8(SqliteNative.sqlite3_errmsg(_db)) ?? "erro desconhecido do SQLite";

    private static byte[] Utf8Z(string s)
    {
        var b = Encoding.UTF8.GetBytes(s);
        // For example, "abc" becomes 4 bytes ending in 0.
        Array.Resize(ref b, b.Length + 1); // NUL terminador ("cstring" da API)
        return b;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // A second Dispose finds the handle already cleared and does nothing.
            if (_db != IntPtr.Zero)
            {
                SqliteNative.sqlite3_close_v2(_db);
                _db = IntPtr.Zero;
            }
        }
    }
}
