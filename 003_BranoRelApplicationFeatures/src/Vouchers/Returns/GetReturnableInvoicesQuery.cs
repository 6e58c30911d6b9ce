using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.Vouchers.Returns;

/// <summary>
/// Lists invoices eligible for return within one company; every filter is optional and Take
/// defaults to 50 rows.
/// </summary>
public sealed record GetReturnableInvoicesQuery(
    Guid CompanyId,
    string? Search = null,
    Guid? PartyLedgerId = null,
    DateOnly? From = null,
    DateOnly? To = null,
    int Take = 50) : IRequest<List<ReturnableInvoiceDto>>, ICompanyScopedRequest;
