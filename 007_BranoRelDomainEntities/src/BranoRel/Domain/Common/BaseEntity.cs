/*
 * Base entity that assigns a new Guid Id at construction and keeps a list of domain events that
 * subclasses add and callers read or clear; the event list is excluded from mapping.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace BranoRel.Domain.Common;

public abstract class BaseEntity
{
    public Guid Id { get; protected set; } = Guid.NewGuid();

    private readonly List<BaseDomainEvent> _domainEvents = new();

    [NotMapped]
    public IReadOnlyCollection<BaseDomainEvent> DomainEvents => _domainEvents.AsReadOnly();

    protected void AddDomainEvent(BaseDomainEvent domainEvent) => _domainEvents.Add(domainEvent);
    public void ClearDomainEvents() => _domainEvents.Clear();
}
