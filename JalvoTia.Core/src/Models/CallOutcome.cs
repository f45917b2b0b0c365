/*
 * Summarizes a call's result as stored in CallHistoryEntry.Outcome.
 */
namespace JalvoTia.Core.Models;

public enum CallOutcome
{
    Answered,
    Missed,
    Rejected,
    Failed,
    Cancelled,
}
