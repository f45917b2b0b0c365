namespace JalvoTia.Infrastructure;

/// <summary>
/// Caminhos da instalação do usuário. Separa expressamente o que é estado do
/// produto (%LOCALAPPDATA%\JalvoTia\Softphone) do armazenamento interno do SDK
/// SIP, para nunca se sobreporem nem vazarem secretos.
///
/// %LOCALAPPDATA% é gravável pelo próprio usuário (por projeto do VoIP), o que
/// é consistente com o não-objetivo de "blindagem contra administrador local".
/// </summary>
public sealed class AppPaths
{
    public AppPaths(string? root = null)
    {
        // Without an explicit root, the state goes under the user's local application data folder;
        // a supplied root is used as given, which lets another location be chosen.
        Root = root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JalvoTia", "Softphone");

        // Root, logs and the SIP folder exist once the constructor returns; the secrets folder is
        // created only by the credential store.
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(LogsDirectory);
        Directory.CreateDirectory(SipDirectory);
    }

    public string Root { get; }

    /// <summary>Banco SQLite do produto (configurações e histórico).</summary>
    public string DatabaseFile => Path.Combine(Root, "jalvotia.db");

    /// <summary>Blob DPAPI do segredo SIP (aceitação consciente do projeto).</summary>
    public string SecretsDirectory => Path.Combine(Root, "secrets");

    public string LogsDirectory => Path.Combine(Root, "logs");

    /// <summary> Armazenamento interno do SDK SIP — diretório próprio, fora do banco do produto. </summary>
    public string SipDirectory => Path.Combine(Root, "sip");

    /// <summary>
    /// The SIP configuration file lives inside the SIP folder, so it never mixes with the product
    /// database.
    /// </summary>
    public string LinphoneConfigFile => Path.Combine(SipDirectory, "linphonerc");
}
