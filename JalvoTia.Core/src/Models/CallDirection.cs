/*
 * Marks whether this side placed the call or received it.
 */
namespace JalvoTia.Core.Models;

public enum CallDirection
{
    Outgoing,
    Incoming,
}
