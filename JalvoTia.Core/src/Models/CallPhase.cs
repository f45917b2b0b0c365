/*
 * Lists the phases a call can be in, including hold from either side.
 */
namespace JalvoTia.Core.Models;

public enum CallPhase
{
    Dialing,
    Ringing,
    Incoming,
    Connecting,
    Active,
    OnHold,
    HeldByRemote,
    Transitioning,
    Ended,
    Failed,
}
