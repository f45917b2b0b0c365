/*
 * Implements IClock with the local system time, which carries the machine's UTC offset.
 */
namespace JalvoTia.Core.Abstractions;

public sealed class SystemClock : IClock
{
    public DateTimeOffset Now => DateTimeOffset.Now;
}
