// Stand-in for the Linphone SDK (see README): the factory of cores, addresses and credentials.
namespace Linphone;

public sealed class Factory
{
    private Factory() { }

    public static Factory Instance { get; } = new();

    public string? TopResourcesDir { get; set; }
    public string? MspluginsDir { get; set; }
    public string? DataDir { get; set; }
    public string? ConfigDir { get; set; }

    /// <summary>The far side's way in: the last core created (there is no network to reach it).</summary>
    public Core? LastCreatedCore { get; private set; }

    public Core CreateCore(string? configPath, string? factoryConfigPath, IntPtr systemContext) =>
        LastCreatedCore = new Core();

    public AuthInfo CreateAuthInfo(string username, string? userid, string password, string? ha1, string? realm, string? domain) =>
        new(username, userid, password, realm, domain);

    /// <summary>Parses a sip:/sips: URI, optionally with a display name; null when the text is none.</summary>
    public Address? CreateAddress(string address) => Address.Parse(address);
}

public sealed class AuthInfo
{
    internal AuthInfo(string username, string? userid, string password, string? realm, string? domain)
    {
        Username = username;
        UserId = userid;
        Password = password;
        Realm = realm;
        Domain = domain;
    }

    internal string Username { get; }
    internal string? UserId { get; }
    internal string Password { get; }
    internal string? Realm { get; }
    internal string? Domain { get; }
}
