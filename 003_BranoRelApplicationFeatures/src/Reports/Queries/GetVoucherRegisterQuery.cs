using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Enums;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

// Voucher/Payment/Receipt/Sales/Purchase Register report. One query serves
// the whole family — the `Category` selects which register this instance is.
//
// `IncludeProfitability` asks for per-voucher COGS/margin figures; it
// defaults to false.
public record GetVoucherRegisterQuery(
    Guid CompanyId,
    VoucherCategory Category,
    DateOnly FromDate,
    DateOnly ToDate,
    bool IncludeProfitability = false
) : IRequest<VoucherRegisterDto>, ICompanyScopedRequest;
