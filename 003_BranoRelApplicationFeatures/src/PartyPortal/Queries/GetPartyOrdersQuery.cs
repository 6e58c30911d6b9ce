/*
 * Declares a parameterless request for a read-only list of party order summaries, carrying no
 * company id or filter.
 */
using MediatR;
using BranoRel.Application.Features.PartyPortal.Dtos;
using BranoRel.Domain.Entities.PartyPortal;
using BranoRel.Application.Common.Interfaces;

namespace BranoRel.Application.Features.PartyPortal.Queries;

public record GetPartyOrdersQuery()
    : IRequest<IReadOnlyList<PartyOrderSummaryDto>>;
