/*
 * Declares storage for call history entries: adding one, reading back a limited list, and clearing
 * them all.
 */
using JalvoTia.Core.Models;

namespace JalvoTia.Core.Abstractions;

public interface ICallHistoryRepository
{
    long Add(CallHistoryEntry entry);
    IReadOnlyList<CallHistoryEntry> GetRecent(int limit = 200);
    void Clear();
}
