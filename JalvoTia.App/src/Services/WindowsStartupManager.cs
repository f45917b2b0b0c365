using JalvoTia.Presentation.Mvvm;
using Microsoft.Win32;

namespace JalvoTia.App.Services;

/// <summary>
/// "Iniciar com o Windows" via chave Run do HKCU (sem privilégios; é por-usuário).
/// Grava o caminho do executável atual a cada enable — o valor segue a instalação.
/// </summary>
public sealed class WindowsStartupManager : IStartupManager
{
    public const string ValueName = "JalvoTiaSoftphone";
    public const string MinimizedArg = "--minimized";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// The path is quoted so installs under folders with spaces still start, and the flag matches
    /// the one App checks.
    /// </summary>
    private static string Command => $"\"{Environment.ProcessPath}\" {MinimizedArg}";

    public bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // An empty string value counts as disabled.
            return key?.GetValue(ValueName) is string value && value.Length > 0;
        }
    }

    public void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
        if (enabled)
            key.SetValue(ValueName, Command, RegistryValueKind.String);
        else
            key.DeleteValue(ValueName, throwOnMissingValue: false);
    }

    /// <summary>Se o autostart estiver ligado e apontar para outro caminho, repara para o
    /// executável atual (a instalação pode ter sido movida).</summary>
    public void RepairPathIfEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        // A missing key or an empty value means autostart is off, and nothing is written.
        if (key?.GetValue(ValueName) is not string current || current.Length == 0)
            return;
        // The comparison ignores case, so a value that differs only in letter case is left as it
        // is.
        if (!string.Equals(current, Command, StringComparison.OrdinalIgnoreCase))
            key.SetValue(ValueName, Command, RegistryValueKind.String);
    }
}
