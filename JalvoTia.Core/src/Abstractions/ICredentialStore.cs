/*
 * Declares saving, loading and deleting a single password; no method takes an account key.
 */
namespace JalvoTia.Core.Abstractions;

public interface ICredentialStore
{
    void SavePassword(string password);
    string LoadPassword();
    void DeletePassword();
}
