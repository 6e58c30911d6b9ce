using BranoRel.Domain.Common;
using MediatR;

namespace BranoRel.Application.Common.Models;

/// <summary>
/// Generic notification wrapper that safely bridges Domain Events to the MediatR pipeline.
/// </summary>
public class DomainEventNotification<TDomainEvent> : INotification
    where TDomainEvent : BaseDomainEvent
{
    /// <summary>
    /// Handlers reach the wrapped domain event through this property; the constructor stores the
    /// value as given and does not check it for null.
    /// </summary>
    public TDomainEvent DomainEvent { get; }

    public DomainEventNotification(TDomainEvent domainEvent)
    {
        DomainEvent = domainEvent;
    }
}
