using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PartyPortal.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PartyPortal.Queries;

// ───────────────────────────────────────────────────────────────────
//  QUERIES
// ───────────────────────────────────────────────────────────────────

public record GetPartyDashboardQuery(Guid? LedgerId = null) : IRequest<PartyDashboardDto>;

// ───────────────────────────────────────────────────────────────────
//  HANDLER
// ───────────────────────────────────────────────────────────────────

public partial class GetPartyDashboardQueryHandler : IRequestHandler<GetPartyDashboardQuery, PartyDashboardDto>
{
    /// <summary>
    /// The handler's query logic sits in other parts of this partial class; this part only takes
    /// the database context and the current user.
    /// </summary>
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    /// <summary>
    /// The optional LedgerId on the query lets a caller name a ledger; these dependencies serve
    /// resolving the dashboard from it or from the user.
    /// </summary>
    public GetPartyDashboardQueryHandler(
        IApplicationDbContext db,
        ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }
}
