/*
 * Choices for media encryption on calls: none, SRTP or ZRTP.
 */
namespace JalvoTia.Core.Models;

public enum MediaEncryptionMode
{
    None,
    Srtp,
    Zrtp,
}
