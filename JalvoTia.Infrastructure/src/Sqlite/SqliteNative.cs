using System.Reflection;
using System.Runtime.InteropServices;

namespace JalvoTia.Infrastructure.Sqlite;

/// <summary>
/// P/Invoke mínimo do SQLite do sistema. A biblioteca nativa é resolvida em
/// tempo de execução (winsqlite3.dll no Windows, libsqlite3 nos demais).
/// </summary>
internal static class SqliteNative
{
    /// <summary>
    /// A private logical name, mapped by the resolver below to whatever SQLite library the platform
    /// offers.
    /// </summary>
    private const string Lib = "jalvotia_sqlite3";

    static SqliteNative()
    {
        // Resolver atrelado a este assembly.
        NativeLibrary.SetDllImportResolver(typeof(SqliteNative).Assembly, Resolve);
    }

    private static IntPtr Resolve(string name, Assembly asm, DllImportSearchPath? path)
    {
        // Returning zero for other names leaves them to the default loader.
        if (name != Lib) return IntPtr.Zero;
        // Candidates are tried in order, so on Windows the system's winsqlite3 wins over any
        // bundled copy.
        string[] candidates = OperatingSystem.IsWindows() ? ["winsqlite3.dll", "sqlite3.dll", "e_sqlite3.dll"]
            : OperatingSystem.IsMacOS() ? ["libsqlite3.dylib"]
            : ["libsqlite3.so.0", "libsqlite3.so"];
        foreach (var c in candidates)
            if (NativeLibrary.TryLoad(c, asm, DllImportSearchPath.System32 | DllImportSearchPath.SafeDirectories, out var h))
                return h;
        // Throwing here stops the fallback to the default search for this name.
        throw new DllNotFoundException("SQLite não encontrado (" + string.Join(", ", candidates) + ").");
    }

    // Códigos de retorno e tipos de coluna do SQLite.
    public const int SQLITE_OK = 0;
    public const int SQLITE_ROW = 100;
    public const int SQLITE_DONE = 101;
    /// <summary>
    /// Only SQLITE_NULL is compared, in SqliteRow.IsNull.
    /// </summary>
    public const int SQLITE_INTEGER = 1; // sqlite3_column_type() devolve exatamente estes.
    public const int SQLITE_NULL = 5;

    // Flags de sqlite3_open_v2.
    public const int SQLITE_OPEN_READWRITE = 0x00000002;
    public const int SQLITE_OPEN_CREATE = 0x00000004;
    public const int SQLITE_OPEN_FULLMUTEX = 0x00010000;

    /// <summary> Destrutor SQLITE_TRANSIENT (-1): o SQLite copia o buffer recebido. </summary>
    public static readonly IntPtr SQLITE_TRANSIENT = new(-1L);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int sqlite3_open_v2(byte[] filenameUtf8, out IntPtr db, int flags, IntPtr vfs);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int sqlite3_close_v2(IntPtr db);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr sqlite3_errmsg(IntPtr db);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int sqlite3_prepare_v2(IntPtr db, byte[] sqlUtf8, int nByte, out IntPtr stmt, IntPtr tail);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int sqlite3_step(IntPtr stmt);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int sqlite3_finalize(IntPtr stmt);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int sqlite3_bind_text(IntPtr stmt, int index, byte[] valueUtf8, int nByte, IntPtr destructor);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int sqlite3_bind_int64(IntPtr stmt, int index, long value);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int sqlite3_bind_null(IntPtr stmt, int index);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int sqlite3_column_count(IntPtr stmt);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int sqlite3_column_type(IntPtr stmt, int col);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern long sqlite3_column_int64(IntPtr stmt, int col);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr sqlite3_column_text(IntPtr stmt, int col);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int sqlite3_column_bytes(IntPtr stmt, int col);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern long sqlite3_last_insert_rowid(IntPtr db);

    /// <summary> Força a inicialização do resolver/static data (o bloco estático acima) antes do primeiro uso da biblioteca dinâmica. </summary>
    public static void EnsureLoaded() { }
}
