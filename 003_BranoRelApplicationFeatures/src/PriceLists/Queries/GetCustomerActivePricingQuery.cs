/*
 * Declares a MediatR request for the pricing slab that applies to one ledger within one company,
 * optionally at a voucher date. The answer may be null.
 */
using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PriceLists.Dtos;

namespace BranoRel.Application.Features.PriceLists.Queries;

public record GetCustomerActivePricingQuery(
    Guid CompanyId,
    Guid LedgerId,
    DateTime? VoucherDate = null) : IRequest<CustomerActivePricingSlabDto?>, ICompanyScopedRequest;
