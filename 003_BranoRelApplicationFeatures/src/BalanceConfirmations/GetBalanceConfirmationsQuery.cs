/*
 * Declares a MediatR request for a read-only list of balance confirmations, tied to one company
 * through ICompanyScopedRequest.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BalanceConfirmations;

/// <summary>
/// Callers may pass only CompanyId; LedgerId then defaults to null and Take to 200.
/// </summary>
public record GetBalanceConfirmationsQuery(Guid CompanyId, Guid? LedgerId = null, int Take = 200)
    : IRequest<IReadOnlyList<BalanceConfirmationDto>>, ICompanyScopedRequest;
