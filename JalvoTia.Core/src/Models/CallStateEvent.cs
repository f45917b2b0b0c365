/*
 * Payload of ISipEngine.CallStateChanged; EndReason and Detail are optional and default to None
 * and empty.
 */
namespace JalvoTia.Core.Models;

public sealed record CallStateEvent(
    string CallId,
    CallPhase Phase,
    CallDirection Direction,
    string RemoteUri,
    string RemoteDisplayName,
    CallEndReason EndReason = CallEndReason.None,
    string Detail = "");
