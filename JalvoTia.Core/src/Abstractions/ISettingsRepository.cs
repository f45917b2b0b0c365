/*
 * Declares persistence for the SIP account settings, an installation identifier, and string values
 * looked up by key, where GetValue may return null.
 */
using JalvoTia.Core.Models;

namespace JalvoTia.Core.Abstractions;

public interface ISettingsRepository
{
    SipAccountSettings LoadAccount();
    void SaveAccount(SipAccountSettings settings);
    string GetOrCreateInstallationId();
    string? GetValue(string key);
    void SetValue(string key, string value);
}
