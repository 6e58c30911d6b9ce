using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Identity;

namespace BranoRel.Application.Features.CustomerSharing;

/// <summary>
/// The controls the LOGGED-IN PARTY can perform in its own portal — derived
/// from the company-level Customer Sharing flags:
///
/// 1. Print Invoice (Download PDF) → PortalInvoiceDownload
/// 2. Print Statement (Download PDF) → PortalStatementDownload
/// 3. Share Invoice/Statement → PortalSharing
/// 4. Screenshots blocked → PortalBlockScreenshots
///
/// User → PartyLedgerId → the ledger's company carries the flags.
/// Users without a linked party ledger are refused.
/// </summary>
public record GetPartyPortalControlsQuery() : IRequest<PartyPortalControlsDto>;

/// <summary>
/// Read-only lookup of the four portal flags for the calling user; the company comes from the
/// user's party ledger, not from the request.
/// </summary>
public class GetPartyPortalControlsQueryHandler : IRequestHandler<GetPartyPortalControlsQuery, PartyPortalControlsDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public GetPartyPortalControlsQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<PartyPortalControlsDto> Handle(GetPartyPortalControlsQuery request, CancellationToken ct)
    {
        // Fail-closed: no authenticated user → unauthorized.
        var userId = _currentUser.UserId ?? throw new UnauthorizedAccessException("Authentication required.");

        // A missing user row and a user with a null PartyLedgerId both end in the same
        // UnauthorizedAccessException.
        var ledgerId = await _db.Users.AsNoTracking()
            .Where(u => u.Id == userId)
            .Select(u => u.PartyLedgerId)
            .FirstOrDefaultAsync(ct)
            // No linked party ledger → not a party session.
            ?? throw new UnauthorizedAccessException("User is not linked to a party ledger account.");

        // The company that owns the party's ledger.
        var json = await _db.Ledgers.AsNoTracking()
            .Where(l => l.Id == ledgerId)
            .Join(_db.Companies.AsNoTracking(), l => l.CompanyId, c => c.Id,
                (l, c) => c.CustomerSharingJson)
            .FirstOrDefaultAsync(ct);

        // If the ledger or its company is not found, json is null and is passed straight to Parse;
        // what the flags then are depends on how Parse handles null.
        var settings = CustomerSharingSettings.Parse(json);
        // InvoicePdfLink is not copied into this DTO; only the four portal flags are exposed to
        // the party.
        return new PartyPortalControlsDto(
            InvoiceDownload: settings.PortalInvoiceDownload,
            StatementDownload: settings.PortalStatementDownload,
            Sharing: settings.PortalSharing,
            BlockScreenshots: settings.PortalBlockScreenshots);
    }
}
