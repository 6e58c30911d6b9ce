/*
 * Records a branch's final recovery outcome on an existing authorization. After the caller check,
 * the authorization is looked up by id within the same company and branch, and a missing one
 * raises NotFoundException. A report against an authorization that is already Completed or Failed
 * succeeds without any change, and a Cancelled one raises ConflictException. Any other status is
 * passed to Finish with the counts and summary, then saved.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync;

public record ReportBranchRecoveryCommand(
    Guid CompanyId,
    Guid BranchId,
    Guid AuthorizationId,
    bool Success,
    int RecoveredVouchers,
    int NotRecoveredVouchers,
    string Summary
) : IRequest<bool>, ICompanyScopedRequest;

public class ReportBranchRecoveryCommandHandler : IRequestHandler<ReportBranchRecoveryCommand, bool>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public ReportBranchRecoveryCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<bool> Handle(ReportBranchRecoveryCommand request, CancellationToken ct)
    {
        await BranchCallerGuard.EnsureAsync(_db, _currentUser, request.CompanyId, request.BranchId, ct);
        var authorization = await _db.BranchRecoveryAuthorizations
                                .FirstOrDefaultAsync(a => a.Id == request.AuthorizationId
                                                          && a.CompanyId == request.CompanyId
                                                          && a.BranchId == request.BranchId, ct)
                            ?? throw new NotFoundException(nameof(BranchRecoveryAuthorization), request.AuthorizationId);
        // A repeated report returns true without touching the stored outcome, so a retried call
        // does not overwrite the first result.
        if (authorization.Status is "Completed" or "Failed")
            return true;
        if (authorization.Status == "Cancelled")
            throw new ConflictException("HQ cancelled this recovery authorisation.");
        authorization.Finish(
            request.Success,
            request.RecoveredVouchers,
            request.NotRecoveredVouchers,
            request.Summary,
            DateTimeOffset.UtcNow);
        await _db.SaveChangesAsync(ct);
        // Every path that does not throw returns true.
        return true;
    }
}
