/*
 * Exposes the current time through one property, so code can depend on this interface rather than
 * the system clock.
 */
namespace JalvoTia.Core.Abstractions;

public interface IClock
{
    DateTimeOffset Now { get; }
}
