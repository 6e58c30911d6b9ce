/*
 * Pairs a service desk summary with a read-only list of job items and a truncation flag.
 */
using BranoRel.Domain.Entities.Service;
using MediatR;

namespace BranoRel.Application.Features.ServiceDesk;

public sealed record ServiceJobListDto(
    ServiceDeskSummaryDto Summary,
    IReadOnlyList<ServiceJobListItemDto> Items,
    bool Truncated);
