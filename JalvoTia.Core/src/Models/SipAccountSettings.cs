using System;

namespace JalvoTia.Core.Models;

/// <summary>
/// Settings of one SIP account: identity, transport, media security and registration behaviour.
/// </summary>
public sealed record SipAccountSettings
{
    /// <summary>Default SIP port (5060) for UDP/TCP when the settings value is left empty.</summary>
    public const int DefaultUdpTcpPort = 5060;
    /// <summary>Default SIP-over-TLS port (5061).</summary>
    public const int DefaultTlsPort = 5061;

    // Backing fields; record equality compares them member-wise.
    private readonly string accountName;
    /// <summary>
    /// Each string field is set to an empty string in the constructor, so reads never return null
    /// unless an init assigns null.
    /// </summary>
    private readonly string server;
    private readonly string extension;
    private readonly string authUsername;
    private readonly string displayName;
    /// <summary>
    /// A value of zero or less is kept as is; EffectivePort turns it into the transport default
    /// when it is read.
    /// </summary>
    private readonly int port;
    private readonly SipTransport transport;
    private readonly string outboundProxy;
    private readonly string preferredCodec;
    private readonly MediaEncryptionMode mediaEncryption;
    private readonly bool mediaEncryptionMandatory;
    private readonly bool autoRegister;
    private readonly bool verifyTlsCertificate;
    private readonly string stunServer;
    private readonly bool enableIce;
    /// <summary>
    /// Zero or less is stored without change; only the constructor default of 300 is set here.
    /// </summary>
    private readonly int registrationExpiresSeconds;

    // -- identity --------------------------------------------------------------
    public string AccountName { get => accountName; init => accountName = value; }
    /// <summary>
    /// The value is stored untrimmed; the address builders and IsConfigured trim or
    /// whitespace-check it where it is used.
    /// </summary>
    public string Server { get => server; init => server = value; }
    public string Extension { get => extension; init => extension = value; }
    public string AuthUsername { get => authUsername; init => authUsername = value; }
    public string DisplayName { get => displayName; init => displayName = value; }

    // -- transport -------------------------------------------------------------
    /// <summary>0 (or less) → use <see cref="EffectivePort"/> default based on <see cref="Transport"/>.</summary>
    public int Port { get => port; init => port = value; }
    public SipTransport Transport { get => transport; init => transport = value; }
    public string OutboundProxy { get => outboundProxy; init => outboundProxy = value; }

    /// <summary>Preferred codec; empty = leave engine default.</summary>
    public string PreferredCodec { get => preferredCodec; init => preferredCodec = value; }

    // -- media security --------------------------------------------------------
    public MediaEncryptionMode MediaEncryption { get => mediaEncryption; init => mediaEncryption = value; }

    /// <summary>
    /// When true, media MUST be encrypted (SRTP) — negotiated calls that come out in
    /// the clear are rejected. This flag makes the intent explicit and drives
    /// degradation warnings.
    /// </summary>
    public bool MediaEncryptionMandatory { get => mediaEncryptionMandatory; init => mediaEncryptionMandatory = value; }

    // -- behaviour -------------------------------------------------------------
    public bool AutoRegister { get => autoRegister; init => autoRegister = value; }

    /// <summary>Validate the server certificate on a TLS transport. Disabling is for self-signed PBXs only.</summary>
    public bool VerifyTlsCertificate { get => verifyTlsCertificate; init => verifyTlsCertificate = value; }

    /// <summary>
    /// STUN server URI for public-address (NAT) discovery, e.g. <c>stun:stun.example.com</c>
    /// or <c>stun.example.com:3478</c>. Applied to the account media config so SDP advertises
    /// the reachable (public) media address instead of the bound private one — essential over
    /// VPN/NAT. Empty disables STUN (works on a flat LAN).
    /// </summary>
    public string StunServer { get => stunServer; init => stunServer = value; }

    /// <summary>Enable ICE negotiation for media connectivity checking (pairs well with STUN behind NAT).</summary>
    public bool EnableIce { get => enableIce; init => enableIce = value; }

    /// <summary>Seconds the registrar should keep this binding; only sent when registering. Sane default 300.</summary>
    public int RegistrationExpiresSeconds { get => registrationExpiresSeconds; init => registrationExpiresSeconds = value; }

    /// <summary>
    /// These defaults apply before any init accessor runs, so a bare "new SipAccountSettings()"
    /// verifies TLS certificates, registers automatically and asks for a 300-second binding.
    /// </summary>
    public SipAccountSettings()
    {
        accountName = "";
        server = "";
        extension = "";
        authUsername = "";
        displayName = "";
        outboundProxy = "";
        preferredCodec = "";
        // The boolean defaults here are set explicitly because otherwise they would be false.
        autoRegister = true;
        verifyTlsCertificate = true;
        stunServer = "";
        registrationExpiresSeconds = 300;
    }

    /// <summary>Auth username for digest authentication, falling back to <see cref="Extension"/>.</summary>
    public string EffectiveAuthUsername =>
        !string.IsNullOrWhiteSpace(AuthUsername) ? AuthUsername.Trim() : Extension.Trim();

    /// <summary>
    /// Effective SIP listen/registrar port. An unset <see cref="Port"/> (&lt;= 0) falls back to
    /// the transport default: 5061 for TLS, 5060 otherwise.
    /// </summary>
    public int EffectivePort =>
        Port > 0 ? Port : (Transport == SipTransport.Tls ? DefaultTlsPort : DefaultUdpTcpPort);

    /// <summary>
    /// Server and extension are the only fields the identity and target URIs cannot be built
    /// without; a port, transport or proxy is not needed for this check.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Server) && !string.IsNullOrWhiteSpace(Extension);
}
