using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using JalvoTia.Core.Abstractions;

namespace JalvoTia.Infrastructure.Security;

/// <summary>
/// Erro ao proteger/desproteger o segredo. Nunca carrega o próprio segredo.
/// </summary>
public sealed class CryptographicStoreException : Exception
{
    public CryptographicStoreException(string message) : base(message) { }
}

/// <summary>
/// Armazena a senha SIP cifrada com DPAPI no escopo do usuário, com entropia
/// do produto e da instalação.
/// O segredo fica em arquivo dedicado, em um diretório do produto fora do
/// armazenamento interno do SDK SIP.
///
/// Aceitação consciente do projeto VoIP registrada: senha SIP cifrada por DPAPI
/// (proteção de arquivo contra cópia/armazenamento comum; não contra comprometimento
/// do usuário interativo nem do administrador local).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiCredentialStore : ICredentialStore
{
    private readonly byte[] _entropy;
    private readonly string _file;

    public DpapiCredentialStore(string secretsDirectory, string installationId)
    {
        Directory.CreateDirectory(secretsDirectory);
        // A fixed file name: saving again replaces the single stored password.
        _file = Path.Combine(secretsDirectory, "sip-password.bin");
        // Entropia: domínio do produto + id de instalação. Evita que o blob seja
        // aproveitado fora desta instalação específica do Softphone.
        _entropy = Encoding.UTF8.GetBytes("JalvoTia.Softphone/v1/" + installationId);
    }

    public void SavePassword(string password)
    {
        var data = Encoding.UTF8.GetBytes(password);
        try
        {
            var protectedBytes = Protect(data, _entropy);
            // Writing to a temporary file and then moving it means a crash never leaves a
            // half-written blob in place.
            var tmp = _file + ".tmp";
            File.WriteAllBytes(tmp, protectedBytes);
            File.Move(tmp, _file, overwrite: true);
        }
        finally
        {
            // The plaintext bytes are cleared even when protection or the write fails.
            CryptographicZero(data);
        }
    }

    public string? LoadPassword()
    {
        // No file means no password was saved, or it was deleted.
        if (!File.Exists(_file)) return null;
        try
        {
            var protectedBytes = File.ReadAllBytes(_file);
            byte[]? plain = null;
            try
            {
                plain = Unprotect(protectedBytes, _entropy);
                // The returned string itself cannot be cleared; only the byte buffer is.
                return Encoding.UTF8.GetString(plain);
            }
            finally { if (plain is not null) CryptographicZero(plain); }
        }
        catch (CryptographicStoreException)
        {
            // Blob corrompido/de outra máquina: trata como ausente e força nova
            // gravação pelo próximo salvamento.
            return null;
        }
    }

    public void DeletePassword()
    {
        // Deleting is a no-op when nothing is stored, so repeated calls are harmless.
        if (File.Exists(_file)) File.Delete(_file);
    }

    private static void CryptographicZero(byte[] b) => Array.Clear(b);

    // DATA_BLOB da DPAPI.
    [StructLayout(LayoutKind.Sequential)]
    private struct DATA_BLOB
    {
        public int cbData;
        public nint pbData;
    }

    /// <summary>
    /// Without UI, a case that would need a prompt fails and raises instead of blocking.
    /// </summary>
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1; // nunca exibir UI

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DATA_BLOB pDataIn, string szDataDescr,
        ref DATA_BLOB pOptionalEntropy, nint pvReserved, nint pPromptStruct, int dwFlags,
        out DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn, nint ppszDataDescr,
        ref DATA_BLOB pOptionalEntropy, nint pvReserved, nint pPromptStruct, int dwFlags,
        out DATA_BLOB pDataOut);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint hMem);

    private static byte[] Protect(byte[] data, byte[] entropy) => Transform(data, entropy, protect: true);
    private static byte[] Unprotect(byte[] data, byte[] entropy) => Transform(data, entropy, protect: false);

    // O [DllImport] usa Unicode (lpDataDescr em wide char); o data descr real é ASCII, sem impacto na cifra.
    private static byte[] Transform(byte[] data, byte[] entropy, bool protect)
    {
        // Pinning keeps the arrays from moving while the native API reads them through raw
        // pointers.
        var dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
        var entropyHandle = GCHandle.Alloc(entropy, GCHandleType.Pinned);
        var output = default(DATA_BLOB);
        try
        {
            var input = new DATA_BLOB { cbData = data.Length, pbData = dataHandle.AddrOfPinnedObject() };
            var ent = new DATA_BLOB { cbData = entropy.Length, pbData = entropyHandle.AddrOfPinnedObject() };

            var ok = protect
                ? CryptProtectData(ref input, "JalvoTia Softphone", ref ent,
                    IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, out output)
                : CryptUnprotectData(ref input, IntPtr.Zero, ref ent,
                    IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, out output);

            if (!ok)
                throw new CryptographicStoreException($"DPAPI falhou (Win32 {Marshal.GetLastWin32Error()}).");

            // The result is copied into managed memory before the native buffer is cleared and
            // freed below.
            var result = new byte[output.cbData];
            Marshal.Copy(output.pbData, result, 0, output.cbData);
            return result;
        }
        finally
        {
            if (output.pbData != IntPtr.Zero)
            {
                // Zera o buffer de saída da DPAPI antes de liberar.
                for (var i = 0; i < output.cbData; i++) Marshal.WriteByte(output.pbData, i, 0);
                // DPAPI allocates the output with LocalAlloc, so LocalFree is the matching
                // release.
                LocalFree(output.pbData);
            }
            dataHandle.Free();
            entropyHandle.Free();
        }
    }
}

/// <summary>
/// Fallback de memória para desenvolvimento e para o caso de DPAPI
/// indisponível. Nunca persiste em disco.
/// </summary>
public sealed class InMemoryCredentialStore : ICredentialStore
{
    private string? _password;

    /// <summary>
    /// The value lives only as long as this instance; restarting the process loses it.
    /// </summary>
    public void SavePassword(string password) => _password = password;
    public string? LoadPassword() => _password;
    public void DeletePassword() => _password = null;
}
