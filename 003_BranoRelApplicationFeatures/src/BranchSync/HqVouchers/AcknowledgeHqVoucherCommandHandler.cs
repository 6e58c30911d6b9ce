using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.HqVouchers;

/// <summary>The branch's report for an HQ-originated voucher, applied per revision and keyed by the row's
/// own <c>Id</c>. On success the branch's local voucher number is passed along.
/// Returns <c>true</c> when the report changed it.</summary>
public sealed class AcknowledgeHqVoucherCommandHandler : IRequestHandler<AcknowledgeHqVoucherCommand, bool>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public AcknowledgeHqVoucherCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db; _currentUser = currentUser;
    }

    public async Task<bool> Handle(AcknowledgeHqVoucherCommand request, CancellationToken ct)
    {
        _ = await BranchCallerGuard.EnsureAsync(_db, _currentUser, request.CompanyId, request.BranchId, ct);

        var row = await _db.HqBranchVouchers
                      .FirstOrDefaultAsync(h => h.Id == request.Id && h.CompanyId == request.CompanyId, ct)
                  ?? throw new NotFoundException("HQ voucher", request.Id);

        // The company filter alone would let one branch report on another branch's voucher, so the
        // row's branch is checked against the caller.
        if (row.BranchId != request.BranchId)
            throw new ForbiddenException("This voucher was sent to a different branch.", null);

        // The domain entity decides whether this revision's report applies; a stale or repeated
        // report yields false but still reaches the save.
        var taken = row.Report(request.Revision, request.Success, request.ErrorMessage, request.VoucherNumber,
            DateTimeOffset.UtcNow);
        // Saved whether or not the report was taken, so any change Report makes either way is
        // kept.
        await _db.SaveChangesAsync(ct);
        return taken;
    }
}
