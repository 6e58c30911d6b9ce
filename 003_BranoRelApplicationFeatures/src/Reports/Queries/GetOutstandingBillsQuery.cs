/*
 * Defines a MediatR request for one company's outstanding-bills report, whose response is an
 * OutstandingBillsDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// AsOfDate is nullable, so callers may leave it unset; Method falls back to Fifo when omitted.
/// </summary>
public record GetOutstandingBillsQuery(
    Guid CompanyId,
    DateOnly? AsOfDate,
    UnreferencedSettlementMethod Method = UnreferencedSettlementMethod.Fifo
) : IRequest<OutstandingBillsDto>, ICompanyScopedRequest;
