using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using MediatR;

namespace BranoRel.Application.Features.Vouchers.Returns;

/// <summary>
/// The open credit-notes (and exchange notes) of the current company, optionally narrowed by
/// <see cref="Kind"/>, by one customer (<see cref="PartyLedgerId"/>) and by a search text.
/// </summary>
public sealed record GetOpenCreditReferencesQuery(
    Guid CompanyId,
    CreditReferenceKind? Kind = null,
    Guid? PartyLedgerId = null,
    string? Search = null) : IRequest<List<CreditReferenceDto>>, ICompanyScopedRequest;
