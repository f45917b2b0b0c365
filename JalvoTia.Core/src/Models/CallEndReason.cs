/*
 * Lists why a call ended; None is CallStateEvent's default when no reason applies.
 */
namespace JalvoTia.Core.Models;

public enum CallEndReason
{
    None,
    Normal,
    Declined,
    Busy,
    NotFound,
    NoAnswer,
    Unauthorized,
    Unreachable,
    Cancelled,
    Transferred,
    Error,
}
