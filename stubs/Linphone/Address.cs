// Stand-in for the Linphone SDK (see README): a SIP address parsed from its text.
using System.Text.RegularExpressions;

namespace Linphone;

public sealed partial class Address
{
    private readonly string _uri;

    private Address(string? displayName, string uri)
    {
        DisplayName = displayName;
        _uri = uri;
    }

    public string? DisplayName { get; }

    public string AsStringUriOnly() => _uri;

    // ["display name"] <uri>, <uri> or a bare uri.
    [GeneratedRegex(@"^\s*(?:""(?<name>(?:[^""\\]|\\.)*)""\s*<(?<uri>[^<>]+)>|<(?<uri>[^<>]+)>|(?<uri>[^<>""\s]+))\s*$")]
    private static partial Regex NameAddr();

    // scheme:[user@]host[:port][;params][?headers], host a name or a bracketed IPv6 literal.
    [GeneratedRegex(@"^sips?:(?:[^@\s]+@)?(?:\[[0-9A-Fa-f:.]+\]|[A-Za-z0-9.\-]+)(?::\d{1,5})?(?:[;?]\S*)?$", RegexOptions.IgnoreCase)]
    private static partial Regex SipUri();

    internal static Address? Parse(string? text)
    {
        var m = NameAddr().Match(text ?? "");
        if (!m.Success) return null;
        var uri = m.Groups["uri"].Value.Trim();
        if (!SipUri().IsMatch(uri)) return null;
        var name = m.Groups["name"].Success ? Regex.Replace(m.Groups["name"].Value, @"\\(.)", "$1") : null;
        return new Address(name, uri);
    }
}
