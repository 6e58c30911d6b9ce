using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.PriceLists.Queries;

/// <summary>
/// Returns, per item, the rate last billed to a customer ledger.
/// </summary>
/// <param name="LedgerId">The customer.</param>
/// <param name="OnOrBefore">The billing period close; null = no date filter.</param>
public record GetCustomerLastBilledRatesQuery(
    Guid CompanyId,
    Guid LedgerId,
    DateTime? OnOrBefore = null)
    : IRequest<IReadOnlyDictionary<Guid, decimal>>, ICompanyScopedRequest;
