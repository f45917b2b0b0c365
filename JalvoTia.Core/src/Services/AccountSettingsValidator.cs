/*
 * Checks SIP account settings before they are saved and returns every problem found, each tagged
 * with the settings field it belongs to, so a form can show all errors at once; an empty list
 * means the settings passed. Host-like fields (server, outbound proxy, STUN) are normalised by
 * stripping brackets, schemes and ports before being handed to SipAddressing.IsValidHost. Other
 * checks are range limits on the port and registration expiry, a fixed codec list, and rules tying
 * media encryption to the transport.
 */
using JalvoTia.Core.Models;

namespace JalvoTia.Core.Services;

public sealed record ValidationIssue(string Field, string Message);

public static class AccountSettingsValidator
{
    /// <summary>
    /// Matching is case-insensitive, so "pcmu" is accepted; the empty entry stands for "no
    /// preferred codec", and a null PreferredCodec is mapped to it before the lookup.
    /// </summary>
    private static readonly HashSet<string> KnownCodecs = new(StringComparer.OrdinalIgnoreCase)
    {
        "", "opus", "PCMU", "PCMA", "G722", "G729", "speex", "GSM", "iLBC", "BV16", "SILK"
    };

    /// <summary>
    /// Checks do not stop at the first failure, so one field can appear once per rule it breaks.
    /// passwordAlreadyStored lets an empty password pass when a saved one exists.
    /// </summary>
    public static IReadOnlyList<ValidationIssue> Validate(SipAccountSettings s, string? password, bool passwordAlreadyStored)
    {
        var issues = new List<ValidationIssue>();

        if (string.IsNullOrWhiteSpace(s.Server))
            issues.Add(new ValidationIssue(nameof(s.Server), "Informe o servidor SIP (IP ou domínio)."));
        else if (s.Server.Contains(':') && !s.Server.Trim().StartsWith('['))
            issues.Add(new ValidationIssue(nameof(s.Server), "Informe a porta no campo Porta, não junto do servidor."));
        else if (!SipAddressing.IsValidHost(s.Server))
            issues.Add(new ValidationIssue(nameof(s.Server), "Servidor SIP inválido."));

        if (string.IsNullOrWhiteSpace(s.Extension))
            issues.Add(new ValidationIssue(nameof(s.Extension), "Informe o ramal."));
        else if (s.Extension.Trim().Any(c => char.IsWhiteSpace(c) || c is '@' or ':' or '<' or '>' or '"'))
            issues.Add(new ValidationIssue(nameof(s.Extension), "O ramal não pode conter espaços nem os caracteres @ : < > \"."));

        if (!string.IsNullOrWhiteSpace(s.AuthUsername) && s.AuthUsername.Trim().Any(char.IsWhiteSpace))
            issues.Add(new ValidationIssue(nameof(s.AuthUsername), "O usuário SIP não pode conter espaços."));

        // IsNullOrEmpty, not IsNullOrWhiteSpace, so a password of spaces counts as given; the
        // field name is a literal because the password is not a settings property.
        if (string.IsNullOrEmpty(password) && !passwordAlreadyStored)
            issues.Add(new ValidationIssue("Password", "Informe a senha do ramal."));

        // Zero is accepted and means the default port; only negative values and values above 65535
        // are rejected.
        if (s.Port is < 0 or > 65535)
            issues.Add(new ValidationIssue(nameof(s.Port), "Porta deve estar entre 1 e 65535 (0 = padrão)."));

        if (!string.IsNullOrWhiteSpace(s.OutboundProxy))
        {
            var proxy = s.OutboundProxy.Trim().Trim('<', '>');
            // Angle brackets and a leading "sip:" are stripped so "<sip:host:5060>" validates like
            // "host:5060".
            if (proxy.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)) proxy = proxy[4..];
            var colon = proxy.LastIndexOf(':');
            // The ']' test keeps "[::1]" intact, while "[::1]:5060" splits into port 5060 and host
            // "[::1]"; a non-numeric suffix such as "host:abc" is left in place and judged by
            // IsValidHost.
            if (colon > 0 && !proxy.EndsWith(']') && int.TryParse(proxy[(colon + 1)..], out var proxyPort))
            {
                if (proxyPort is < 1 or > 65535)
                    issues.Add(new ValidationIssue(nameof(s.OutboundProxy), "Porta do proxy de saída inválida."));
                proxy = proxy[..colon];
            }
            if (!SipAddressing.IsValidHost(proxy))
                issues.Add(new ValidationIssue(nameof(s.OutboundProxy), "Proxy de saída inválido. Use host ou host:porta."));
        }

        if (!KnownCodecs.Contains(s.PreferredCodec ?? ""))
            issues.Add(new ValidationIssue(nameof(s.PreferredCodec), "Codec desconhecido."));

        if (s.MediaEncryption == MediaEncryptionMode.Srtp && s.Transport != SipTransport.Tls)
            issues.Add(new ValidationIssue(nameof(s.MediaEncryption),
                "SRTP (SDES) exige transporte TLS: sem TLS as chaves de mídia trafegam em texto aberto no SIP."));
        if (s.MediaEncryptionMandatory && s.MediaEncryption == MediaEncryptionMode.None)
            issues.Add(new ValidationIssue(nameof(s.MediaEncryptionMandatory), "Escolha um tipo de criptografia para torná-la obrigatória."));

        // Both bounds are inclusive: 60 and 86400 pass, 59 fails.
        if (s.RegistrationExpiresSeconds is < 60 or > 86400)
            issues.Add(new ValidationIssue(nameof(s.RegistrationExpiresSeconds), "Expiração do registro deve ficar entre 60 e 86400 segundos."));

        if (!string.IsNullOrWhiteSpace(s.StunServer))
        {
            var stun = s.StunServer.Trim();
            // The "stun:" scheme is stripped so "stun:host:3478" validates like "host:3478".
            if (stun.StartsWith("stun:", StringComparison.OrdinalIgnoreCase)) stun = stun[5..];
            var colon = stun.LastIndexOf(':');
            // Whether the suffix parses as an integer alone decides whether it is cut off; its
            // value is not range-checked here.
            if (colon > 0 && int.TryParse(stun[(colon + 1)..], out _)) stun = stun[..colon];
            if (!SipAddressing.IsValidHost(stun))
                issues.Add(new ValidationIssue(nameof(s.StunServer), "Servidor STUN inválido."));
        }

        return issues;
    }
}
