/*
 * Base for domain events; each instance records its UTC creation time when constructed.
 */
namespace BranoRel.Domain.Common;

public abstract class BaseDomainEvent
{
    public DateTimeOffset OccurredOnUtc { get; } = DateTimeOffset.UtcNow;
}
