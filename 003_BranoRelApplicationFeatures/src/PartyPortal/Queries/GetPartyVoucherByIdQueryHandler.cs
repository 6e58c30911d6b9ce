using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PartyPortal.Common;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Application.Features.Vouchers.Common;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PartyPortal.Queries;

/// <summary>
/// Serves one voucher to a signed-in party, but only when one of its lines posts to that party's
/// ledger and it is a Posted voucher of the ledger's company.
/// </summary>
public class GetPartyVoucherByIdQueryHandler : IRequestHandler<GetPartyVoucherByIdQuery, VoucherDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public GetPartyVoucherByIdQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<VoucherDto> Handle(GetPartyVoucherByIdQuery request, CancellationToken cancellationToken)
    {
        if (_currentUser.UserId is null)
            throw new UnauthorizedAccessException("Authentication required.");
        var userId = _currentUser.UserId.Value;

        var user = await _db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId, cancellationToken)
            ?? throw new NotFoundException(nameof(ApplicationUser), userId);

        // Staff users without a party ledger are refused here, so this handler never opens a
        // voucher on behalf of a non-party user.
        if (user.PartyLedgerId is null)
            throw new UnauthorizedAccessException("User is not linked to a party ledger account.");

        var ledgerId = user.PartyLedgerId.Value;
        var ledger = await _db.Ledgers.AsNoTracking().FirstOrDefaultAsync(l => l.Id == ledgerId, cancellationToken)
            ?? throw new NotFoundException(nameof(Ledger), ledgerId);

        // The voucher MUST belong to THIS party's ledger AND THIS company.
        // Require CompanyId match (not just LedgerId) and the voucher must be
        // Posted. Missing => anti-enumeration 404.
        var belongsToParty = await _db.VoucherLines.AsNoTracking()
            .AnyAsync(l => l.VoucherId == request.VoucherId && l.LedgerId == ledgerId, cancellationToken);

        // The voucher itself is only queried once a matching line exists, so two cheap checks gate
        // the full build.
        if (belongsToParty)
        {
            // Confirm the voucher is in the correct company; if the party line data
            // were in another company (unusual but possible in a data migration edge
            // case) treat it as not found — returning the right message without
            // leaking cross-company details beyond the anti-enumeration 404.
            belongsToParty = await _db.Vouchers.AsNoTracking()
                .AnyAsync(v => v.Id == request.VoucherId &&
                               v.CompanyId == ledger.CompanyId &&
                               v.Status == BranoRel.Domain.Enums.VoucherStatus.Posted,
                    cancellationToken);
        }

        // Wrong ledger, wrong company, non-Posted status and a missing voucher all end in the same
        // not-found, so a caller cannot tell which check failed.
        if (!belongsToParty)
            throw new NotFoundException(nameof(Voucher), request.VoucherId);

        // Built with the ledger's company, then trimmed to this ledger by the party view before it
        // is returned.
        var effective = await VoucherDtoBuilder.BuildAsync(_db, ledger.CompanyId, request.VoucherId, cancellationToken);
        return await PartyVoucherView.ForPartyAsync(_db, effective, ledgerId, ledger.CompanyId, cancellationToken);
    }
}
