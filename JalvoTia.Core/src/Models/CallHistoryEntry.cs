/*
 * Holds one call history row in init-only properties. Its string properties start as empty strings
 * rather than null, and Duration stays TimeSpan.Zero unless it is set.
 */
namespace JalvoTia.Core.Models;

public sealed record CallHistoryEntry
{
    public long Id { get; init; }
    public string Number { get; init; } = "";
    public string RemoteUri { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public CallDirection Direction { get; init; }
    public CallOutcome Outcome { get; init; }
    public DateTimeOffset StartedAt { get; init; }
    public TimeSpan Duration { get; init; }
}
