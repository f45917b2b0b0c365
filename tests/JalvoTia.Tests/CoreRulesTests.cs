/*
 * Checks the pure rules in JalvoTia.Core by exact input and output: SipAddressing's dial-string
 * cleaning, address building and parsing, AccountSettingsValidator's list of invalid fields, and
 * LogSanitizer's masking. No SIP engine or stub is involved; each assertion pins one concrete
 * string.
 */
using JalvoTia.Core.Models;
using JalvoTia.Core.Services;

namespace JalvoTia.Tests;

public class CoreRulesTests
{
    /// <summary>
    /// Base settings with only a server and an extension; each case changes one or two fields with
    /// a with-expression, so the expected text shows what that field does.
    /// </summary>
    private static readonly SipAccountSettings Pbx = new() { Server = "pbx.local", Extension = "200" };

    [Fact]
    public void SipAddressing_cleans_checks_and_builds_addresses()
    {
        // Parentheses, hyphens and spaces are dropped from a phone number, while a full SIP URI
        // comes back unchanged, dots and @ included.
        Assert.Equal("1140001234", SipAddressing.CleanDialString(" (11) 4000-1234 "));
        Assert.Equal("sip:ana.b@pbx.local", SipAddressing.CleanDialString("sip:ana.b@pbx.local"));
        Assert.True(SipAddressing.IsDialable("+55 11 4000-1234"));
        Assert.False(SipAddressing.IsDialable("  "));
        Assert.False(SipAddressing.IsDialable("12<3"));

        Assert.Equal("sip:200@pbx.local", SipAddressing.BuildIdentity(Pbx));
        Assert.Equal("\"Ana \\\"A\\\"\" <sip:200@pbx.local>",
            SipAddressing.BuildIdentity(Pbx with { DisplayName = " Ana \"A\" " }));
        // TLS without an explicit port gives 5061 in the server URI, and the next case shows an
        // IPv6 host put in brackets with the given port 5070.
        Assert.Equal("<sip:pbx.local:5061;transport=tls>",
            SipAddressing.BuildServerUri(Pbx with { Transport = SipTransport.Tls }));
        Assert.Equal("<sip:[::1]:5070;transport=udp>", SipAddressing.BuildServerUri(Pbx with { Server = "::1", Port = 5070 }));

        Assert.Null(SipAddressing.BuildOutboundProxyUri(Pbx));
        Assert.Equal("<sip:proxy.local;transport=tcp;lr>",
            SipAddressing.BuildOutboundProxyUri(Pbx with { OutboundProxy = "proxy.local", Transport = SipTransport.Tcp }));
        Assert.Equal("<sip:proxy.local:5070;lr>", SipAddressing.BuildOutboundProxyUri(Pbx with { OutboundProxy = "sip:proxy.local:5070" }));
        Assert.Equal("<sip:proxy.local:5070;lr>", SipAddressing.BuildOutboundProxyUri(Pbx with { OutboundProxy = "<sip:proxy.local:5070>" }));

        // A bare dial string takes the account's server as its host, with # percent-encoded as %23
        // and * kept; a target that already has a host keeps it.
        Assert.Equal("sip:*72%23@pbx.local", SipAddressing.BuildTargetUri("*72#", Pbx));
        Assert.Equal("sip:ana@other.net", SipAddressing.BuildTargetUri("ana@other.net", Pbx));
        Assert.Throws<ArgumentException>(() => SipAddressing.BuildTargetUri(" ", Pbx));

        Assert.Equal("200", SipAddressing.ExtractNumber("\"Desk\" <sip:200@pbx.local:5061;line=1>"));
        // The reverse of BuildTargetUri: the display name, port and parameters are dropped, %23 is
        // decoded back to #, and null gives an empty string.
        Assert.Equal("*72#", SipAddressing.ExtractNumber("sips:*72%23@pbx.local"));
        Assert.Equal("", SipAddressing.ExtractNumber(null));

        // Brackets are accepted only around an IPv6 literal, so "[pbx.local]" fails, as do empty
        // labels and spaces.
        Assert.True(SipAddressing.IsValidHost("pbx-1.local"));
        Assert.True(SipAddressing.IsValidHost("[2001:db8::1]"));
        Assert.False(SipAddressing.IsValidHost("[pbx.local]"));
        Assert.False(SipAddressing.IsValidHost("pbx..local"));
        Assert.False(SipAddressing.IsValidHost("pbx local"));
    }

    [Fact]
    public void Validator_reports_every_problem_and_accepts_valid_settings()
    {
        var bad = new SipAccountSettings
        {
            Server = "pbx.local:5060", Extension = "2 00", AuthUsername = "a b", Port = 70000,
            OutboundProxy = "proxy.local:0", PreferredCodec = "xyz", MediaEncryption = MediaEncryptionMode.Srtp,
            RegistrationExpiresSeconds = 10, StunServer = "stun..local:3478"
        };
        // Assert.Equal compares sequences, so this also fixes the order in which the validator
        // reports fields. Password is flagged because it is empty and not yet stored.
        var fields = AccountSettingsValidator.Validate(bad, "", passwordAlreadyStored: false).Select(i => i.Field);
        Assert.Equal(["Server", "Extension", "AuthUsername", "Password", "Port", "OutboundProxy", "PreferredCodec",
            "MediaEncryption", "RegistrationExpiresSeconds", "StunServer"], fields);

        // On otherwise valid settings, mandatory encryption alone yields exactly one issue, and an
        // underscore in the host yields only a Server issue.
        var mandatory = AccountSettingsValidator.Validate(Pbx with { MediaEncryptionMandatory = true }, "pw", false);
        Assert.Equal("MediaEncryptionMandatory", Assert.Single(mandatory).Field);
        Assert.Equal("Server", Assert.Single(AccountSettingsValidator.Validate(Pbx with { Server = "bad_host" }, "pw", false)).Field);

        var good = Pbx with { OutboundProxy = "sip:[::1]", Transport = SipTransport.Tls, MediaEncryption = MediaEncryptionMode.Srtp };
        Assert.Empty(AccountSettingsValidator.Validate(good, "pw", passwordAlreadyStored: false));
        // The same settings pass with an empty password once one is already stored, so the
        // password is required only when none is saved.
        Assert.Empty(AccountSettingsValidator.Validate(good, "", passwordAlreadyStored: true));
        Assert.Empty(AccountSettingsValidator.Validate(Pbx with { OutboundProxy = "<sip:proxy.local:5070>", StunServer = "stun:stun.local" }, "pw", false));
    }

    [Fact]
    public void LogSanitizer_masks_secrets_and_leaves_short_known_values()
    {
        var line = "REGISTER sip:200:segredo@pbx.local\r\nAuthorization: Digest username=\"200\", response=\"abc\"\r\n" +
                   "password=hunter2; a=crypto:1 AES_CM_128_HMAC_SHA1_80 inline:QUJDREVGR0g=|2^31 senha minhachave";
        // The expected text masks the password in the URI userinfo, the whole Authorization value,
        // the password= value, the crypto inline key (keeping "|2^31"), and the known secret
        // "minhachave"; the word "senha" stays.
        var masked = LogSanitizer.Sanitize(line, ["minhachave", "ab"]);
        Assert.Equal("REGISTER sip:200:***@pbx.local\r\nAuthorization: ***\r\n" +
                     "password=***; a=crypto:1 AES_CM_128_HMAC_SHA1_80 inline:***|2^31 senha ***", masked);
        // Null input gives an empty string, and the known-secrets argument can be omitted.
        Assert.Equal("", LogSanitizer.Sanitize(null!));
    }
}
