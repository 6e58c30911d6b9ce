using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.Reports.SalesTaxRegister;

/// <summary>
/// Sales Tax Register report for a company over a date range. Optionally limited to a
/// single tax rate or a single customer GSTIN.
/// </summary>
public record GetSalesTaxRegisterQuery(
    Guid CompanyId,
    DateOnly FromDate,
    DateOnly ToDate,
    decimal? RatePercent = null,
    string? Gstin = null) : IRequest<SalesTaxRegisterDto>, ICompanyScopedRequest;
