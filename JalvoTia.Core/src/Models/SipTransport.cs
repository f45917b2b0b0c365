/*
 * Choices of transport for SIP signalling: UDP, TCP or TLS.
 */
namespace JalvoTia.Core.Models;

public enum SipTransport { Udp, Tcp, Tls }
