using MediatR;

using BranoRel.Application.Common.Interfaces;

namespace BranoRel.Application.Features.RouteCollections;

/// <summary>
/// Cancels a route collection, giving a reason.
/// </summary>
public record CancelRouteCollectionCommand(Guid CompanyId, Guid Id, string Reason) : IRequest<RouteCollectionDto>,
                                                                                     ICompanyScopedRequest;
