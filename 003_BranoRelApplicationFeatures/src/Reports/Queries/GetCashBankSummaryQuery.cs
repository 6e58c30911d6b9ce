using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;

namespace BranoRel.Application.Features.Reports.Queries {
/// <summary>
/// The Cash &amp; Bank card: cash in hand and money in the bank on one date, side by side.
/// </summary>
public record GetCashBankSummaryQuery(Guid CompanyId, DateOnly? AsOfDate) : IRequest<CashBankSummaryDto>, ICompanyScopedRequest;

} // namespace BranoRel.Application.Features.Reports.Queries
