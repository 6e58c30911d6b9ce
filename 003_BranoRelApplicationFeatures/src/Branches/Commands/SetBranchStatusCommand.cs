/*
 * Changes a branch's activation status within one company and saves it. The handler loads the
 * branch scoped to the company and runs the license seat check only when a non-headquarters branch
 * leaves the Decommissioned state. It then applies the new status and saves.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Branches.Commands;

public record SetBranchStatusCommand(Guid CompanyId, Guid BranchId, BranchActivationStatus Status)
    : IRequest<bool>, ICompanyScopedRequest;

public class SetBranchStatusCommandHandler : IRequestHandler<SetBranchStatusCommand, bool>
{
    private readonly IApplicationDbContext _db;
    private readonly ILicenseGuard? _license;

    public SetBranchStatusCommandHandler(IApplicationDbContext db, ILicenseGuard? license = null)
    {
        _db = db;
        _license = license;
    }

    public async Task<bool> Handle(SetBranchStatusCommand request, CancellationToken cancellationToken)
    {
        // Filtering on CompanyId as well as Id means a branch id that belongs to another company
        // throws NotFoundException instead of being changed.
        Branch branch = await _db.Branches
            .FirstOrDefaultAsync(b => b.CompanyId == request.CompanyId && b.Id == request.BranchId, cancellationToken)
            ?? throw new NotFoundException("Branch", request.BranchId);

        // Bringing an inactive non-HQ branch back into use consumes a license seat.
        if (!branch.IsHeadquarters
            && branch.ActivationStatus == BranchActivationStatus.Decommissioned
            && request.Status != BranchActivationStatus.Decommissioned)
        {
            await BranchLicenseLimit.EnsureCanAddAsync(_db, _license, request.CompanyId, exceptBranchId: branch.Id, cancellationToken);
        }

        // The status is applied only after the seat check, so a throw there leaves the branch
        // unchanged and nothing is saved.
        branch.SetActivationStatus(request.Status);
        await _db.SaveChangesAsync(cancellationToken);

        return true;
    }
}
