using System;
using System.Text;
using System.Text.RegularExpressions;
using JalvoTia.Core.Models;

namespace JalvoTia.Core.Services;

/// <summary>
/// Pure SIP URI / dial-string semantics — platform-independent, no SIP stack dependency,
/// so it is fully unit-testable.
/// </summary>
public static partial class SipAddressing
{
    // -- regexes ---------------------------------------------------------------

    private const string AllowedDialChars = "0123456789*#+";

    /// <summary>
    /// Letters, digits, dots and hyphens only; the dot rules and the 253-character length cap are
    /// checked separately in IsValidHost.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9.\-]+$")]
    private static partial Regex HostRegex();

    // RFC 3261 "user" tokens: unreserved + %HEX + user-unreserved (&=+$,;?/%).
    [GeneratedRegex(@"^[A-Za-z0-9_.!~*'()&=+$,;?/%\-]+$")]
    private static partial Regex SipUserRegex();

    // -- public API ------------------------------------------------------------

    /// <summary>The <c>;transport=</c> token name used in registrar / proxy URIs.</summary>
    public static string TransportParam(SipTransport t) => t switch
    {
        SipTransport.Tcp => "tcp",
        SipTransport.Tls => "tls",
        _ => "udp",
    };

    /// <summary>
    /// Strips separator characters (spaces, dashes, parentheses, dots) from a dial
    /// string. A SIP URI is returned unchanged (aside from being trimmed).
    /// </summary>
    public static string CleanDialString(string? input)
    {
        // Null, empty or whitespace input gives an empty string, which IsDialable and
        // BuildTargetUri both treat as nothing dialled.
        if (string.IsNullOrWhiteSpace(input)) return "";
        var trimmed = input.Trim();
        // URIs and user@host forms keep their dots and hyphens because those are part of host
        // names; stripping them would corrupt "pbx.local".
        if (trimmed.Contains('@') || trimmed.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("sips:", StringComparison.OrdinalIgnoreCase))
        {
            return trimmed;
        }

        var sb = new StringBuilder(trimmed.Length);
        foreach (var ch in trimmed)
        {
            // Only visual separators are dropped, so "(11) 4000-1234" becomes "1140001234"; every
            // other character passes through for the later checks.
            if (ch is ' ' or '-' or '(' or ')' or '.' or '\t') continue;
            sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Whether <paramref name="input"/> looks like something dialable: a phone number
    /// (digits plus <c>*</c> <c>#</c> <c>+</c>), a full SIP/SIPS URI, or an extension /
    /// user token from a directory entry.
    /// </summary>
    public static bool IsDialable(string? input)
    {
        var s = CleanDialString(input);
        if (s.Length == 0) return false;
        // Anything starting with "sip" counts as dialable, including a bare user such as
        // "sipuser"; this test does not look for a colon.
        if (s.Contains('@') || s.StartsWith("sip", StringComparison.OrdinalIgnoreCase)) return true;

        // Pure phone-number-ish: only "0-9 * # +"
        if (s.All(c => AllowedDialChars.Contains(c))) return true;

        // Directory extensions / usernames: word chars, dots, hyphens — reject anything
        // with spaces or other punctuation.
        return SipUserRegex().IsMatch(s);
    }

    /// <summary>
    /// SIP identity URI, e.g. <c>"Reception" &lt;sip:200@pbx.local&gt;</c>. The display
    /// name is always quoted, which tolerates embedded whitespace and lets the SIP stack parse the
    /// rest deterministically (no space-delimited ambiguity to mis-parse as display-name tokens).
    /// </summary>
    public static string BuildIdentity(SipAccountSettings s)
    {
        var display = s.DisplayName?.Trim() ?? "";
        var core = $"sip:{s.Extension.Trim()}@{s.Server.Trim()}";
        // Without a display name the bare URI is returned with no angle brackets.
        if (display.Length == 0) return core;
        // Escape embedded quotes/backslashes per RFC 3261 display-name grammar.
        var quoted = display.Replace("\\", "\\\\").Replace("\"", "\\\"");
        return $"\"{quoted}\" <{core}>";
    }

    /// <summary>
    /// Registrar URI including the transport and port taken from the settings, e.g.
    /// <c>&lt;sip:pbx.local:5061;transport=tls&gt;</c> (TLS). Angle brackets are valid SIP-URI
    /// syntax.
    /// </summary>
    public static string BuildServerUri(SipAccountSettings s) =>
        $"<sip:{HostPort(s.Server.Trim(), s.EffectivePort)};transport={TransportParam(s.Transport)}>";

    /// <summary>
    /// Outbound proxy URI, or <see langword="null"/> when none is configured. Passes through
    /// anything already carrying its own <c>sip:</c>/<c>sips:</c> scheme.
    /// </summary>
    public static string? BuildOutboundProxyUri(SipAccountSettings s)
    {
        var proxy = s.OutboundProxy?.Trim().Trim('<', '>');
        if (string.IsNullOrEmpty(proxy)) return null;

        // A proxy written with a scheme is used as given, without any transport parameter; a bare
        // host gets the account transport.
        var uri = proxy.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)
               || proxy.StartsWith("sips:", StringComparison.OrdinalIgnoreCase)
            ? proxy.Trim('<', '>')
            : $"sip:{proxy};transport={TransportParam(s.Transport)}";

        // ;lr ensures routing follows the Record-Route header (loose routing).
        return $"<{uri};lr>";
    }

    /// <summary>
    /// Builds the call target URI from what the user dialled: a SIP/SIPS URI is kept,
    /// <c>user@host</c> gets the <c>sip:</c> scheme, and a bare number or extension is
    /// addressed at the account's server (with <c>#</c> escaped).
    /// </summary>
    public static string BuildTargetUri(string? input, SipAccountSettings s)
    {
        var cleaned = CleanDialString(input);
        if (cleaned.Length == 0) throw new ArgumentException("Informe um número ou endereço SIP.", nameof(input));

        if (cleaned.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)
            || cleaned.StartsWith("sips:", StringComparison.OrdinalIgnoreCase))
        {
            return cleaned;
        }

        // "user@host" is addressed exactly as typed and not redirected to the account server.
        if (cleaned.Contains('@')) return "sip:" + cleaned;

        // A bare "#" in the user part would be read as a URI fragment, so it is percent-encoded:
        // "*72#" becomes "sip:*72%23@server".
        var user = cleaned.Replace("#", "%23");
        return $"sip:{user}@{s.Server.Trim()}";
    }

    /// <summary>
    /// Extracts the user/extension part of a SIP URI, e.g.
    /// <c>"Desk" &lt;sip:200@pbx.local:5061;line=1&gt;</c> → <c>200</c>;
    /// <c>sips:room@pbx.local?</c> → <c>room</c>; a bare <c>"200"</c> → <c>200</c>.
    /// Returns <see cref="string.Empty"/> when nothing usable is present.
    /// </summary>
    public static string ExtractNumber(string? uri)
    {
        if (string.IsNullOrWhiteSpace(uri)) return "";
        var s = uri.Trim();

        // Prefer the contents of an angle-addressed name-addr ("...?<sip:x@y>")  so a
        // quoted display name with '<' inside it cannot confuse the user/host split.
        var lt = s.IndexOf('<');
        // Without a closing '>' everything after the '<' is kept, so a cut-off header still yields
        // a user part.
        if (lt >= 0)
        {
            var gt = s.IndexOf('>', lt + 1);
            s = gt > lt ? s[(lt + 1)..gt] : s[(lt + 1)..];
        }

        // "sips:" is tested first; "sip:" is a prefix of it and matching it first would leave "s:"
        // in front.
        if (s.StartsWith("sips:", StringComparison.OrdinalIgnoreCase)) s = s[5..];
        else if (s.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)) s = s[4..];

        var at = s.IndexOf('@');
        var userPart = at >= 0 ? s[..at] : s;
        // User parameters such as ";phone-context" are cut off before unescaping, so "200;x@host"
        // gives "200".
        var param = userPart.IndexOf(';');
        if (param >= 0) userPart = userPart[..param];
        // Percent escapes are decoded, so "%23" from BuildTargetUri comes back as "#".
        return Uri.UnescapeDataString(userPart);
    }

    /// <summary>
    /// Hostname/IP shape validation (IPv4, bracketed or full IPv6, or RFC 1123 hostname).
    /// </summary>
    public static bool IsValidHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        var value = host.Trim();

        // A bracketed literal must hold a valid IP address inside the brackets; "[pbx.local]" is
        // rejected.
        if (value.StartsWith('[') && value.EndsWith(']'))
        {
            var inner = value[1..^1];
            return System.Net.IPAddress.TryParse(inner, out _);
        }

        // IPv6 without brackets is accepted here, and HostPort adds the brackets when the port is
        // appended.
        if (System.Net.IPAddress.TryParse(value, out _)) return true; // IPv4 or full IPv6

        return value.Length <= 253
            && HostRegex().IsMatch(value)
            && !value.StartsWith('.') && !value.EndsWith('.')
            && !value.Contains("..");
    }

    // -- internal --------------------------------------------------------------

    private static string HostPort(string host, int port)
    {
        // An IPv6 address with no brackets would make its port look like one more address group,
        // so "::1" with 5060 becomes "[::1]:5060".
        if (System.Net.IPAddress.TryParse(host, out var ip)
            && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
            && !host.StartsWith('['))
        {
            host = "[" + host + "]";
        }
        return $"{host}:{port}";
    }
}
