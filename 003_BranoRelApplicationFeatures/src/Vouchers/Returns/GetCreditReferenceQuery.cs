using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using MediatR;

namespace BranoRel.Application.Features.Vouchers.Returns;

/// <summary>
/// Looks up a credit reference of the given kind by its number.
/// </summary>
public sealed record GetCreditReferenceQuery(Guid CompanyId, CreditReferenceKind Kind, string Number) : IRequest<CreditReferenceDto>, ICompanyScopedRequest;
