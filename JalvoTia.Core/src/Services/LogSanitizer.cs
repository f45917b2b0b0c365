using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace JalvoTia.Core.Services;

/// <summary>
/// Masks sensitive values (passwords, Digest HA1, SRTP keys, auth tokens) before
/// anything is written to a log — so the SIP stack's debug/TX/RX dumps can be retained without
/// leaking credentials. Every secret-shaped field must be masked before a log line is
/// emitted; regex masking is the primary control.
/// </summary>
public static partial class LogSanitizer
{
    public const string Mask = "***";

    // Credential-bearing headers, masking the WHOLE value (realm/nonce/response too):
    // Authorization / Proxy-Authorization.
    [GeneratedRegex(@"((?:Proxy-)?Authorization\s*:\s*)[^\r\n]*", RegexOptions.IgnoreCase)]
    private static partial Regex AuthHeader();

    // sip.conf-style key=value secrets:  secret=..., ha1=..., password=...
    [GeneratedRegex(@"\b(passwd|password|pass|senha|ha1|secret|access_token|refresh_token)(\s*[=:]\s*)(""[^""]*""|'[^']*'|[^\s,;&]+)", RegexOptions.IgnoreCase)]
    private static partial Regex KeyValueSecret();

    // user:pass@host inside a SIP URI.
    [GeneratedRegex(@"(sips?:[^:@\s;<>]+):([^@\s;<>]+)@", RegexOptions.IgnoreCase)]
    private static partial Regex UriPassword();

    // SRTP crypto lines carry the media key inline:  a=crypto:1 AES_CM_128_HMAC_SHA1_80 inline:<b64>…
    [GeneratedRegex(@"(inline:)[A-Za-z0-9+/=]+", RegexOptions.IgnoreCase)]
    private static partial Regex SrtpInlineKey();

    /// <summary>
    /// Redacts secret-shaped content from <paramref name="line"/>. If
    /// <paramref name="knownSecrets"/> is supplied, their literal values (length &gt;= 3)
    /// are masked wherever they appear, even outside a recognized shape.
    /// </summary>
    public static string Sanitize(string line, IEnumerable<string>? knownSecrets = null)
    {
        // A null line comes back as an empty string, so callers can always write the result
        // without a null check.
        if (string.IsNullOrEmpty(line)) return line ?? "";

        // Authorization headers go first so that the digest response inside them is masked whole,
        // before the key=value pattern can match a piece of it.
        var result = AuthHeader().Replace(line, m => m.Groups[1].Value + Mask);
        result = KeyValueSecret().Replace(result, m => m.Groups[1].Value + m.Groups[2].Value + Mask);
        result = UriPassword().Replace(result, m => m.Groups[1].Value + ":***@");
        result = SrtpInlineKey().Replace(result, m => m.Groups[1].Value + Mask);

        if (knownSecrets is not null)
        {
            foreach (var secret in knownSecrets)
            {
                // Secrets shorter than three characters are skipped, because masking them would
                // also blank out ordinary text that happens to contain them.
                if (string.IsNullOrEmpty(secret) || secret.Length < 3) continue;
                // The match is ordinal and case-sensitive, so a secret only disappears where it
                // appears byte for byte, after the shape-based masking has run.
                result = result.Replace(secret, Mask, StringComparison.Ordinal);
            }
        }

        return result;
    }
}
