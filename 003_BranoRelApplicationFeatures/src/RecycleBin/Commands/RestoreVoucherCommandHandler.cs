/*
 * Restores a soft-deleted voucher in the same order as the ledger restore: compute the impact,
 * refuse blocking collisions or unacknowledged warnings, and load the voucher past query filters.
 * It then checks branch ownership before clearing the deletion markers and saving.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Policy;
using BranoRel.Application.Features.RecycleBin.Dtos;
using BranoRel.Application.Features.RecycleBin.Queries;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.RecycleBin.Commands;

public class RestoreVoucherCommandHandler : IRequestHandler<RestoreVoucherCommand, RestoreResultDto>
{
    private readonly IApplicationDbContext _db;
    /// <summary>
    /// May be null when no user service is injected; it is passed unchanged to the ownership check.
    /// </summary>
    private readonly ICurrentUserService? _currentUser;

    public RestoreVoucherCommandHandler(IApplicationDbContext db, ICurrentUserService? currentUser = null)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<RestoreResultDto> Handle(RestoreVoucherCommand request, CancellationToken cancellationToken)
    {
        // Enforce collision-blocking and acknowledgment checks before proceeding
        var impact = await GetVoucherRestoreImpactQueryHandler.ComputeAsync(_db, request.CompanyId, request.VoucherId, cancellationToken);

        // The message is taken from the first Danger warning that mentions a name already in use,
        // the Recycle Bin or a voucher type.
        if (impact.HasBlockingCollision)
        {
            // Throw the specific collision message (e.g., unique-name collision).
            throw new ConflictException(impact.Warnings.First(w => w.Severity == "Danger" && (w.Message.Contains("already in use") || w.Message.Contains("Recycle Bin") || w.Message.Contains("voucher type"))).Message);
        }

        if (impact.Warnings.Count > 0 && !request.AcknowledgeWarnings)
        {
            throw new ConflictException("This restore has warnings that must be reviewed and acknowledged before it can proceed.");
        }

        var voucher = await _db.Vouchers
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(v => v.Id == request.VoucherId && v.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(Domain.Entities.Accounting.Voucher), request.VoucherId);

        // Runs on the loaded voucher before its deletion markers are cleared, with "restore"
        // naming the attempted action.
        await BranchVoucherOwnership.EnsureChangeableAsync(_db, _currentUser, voucher, "restore", cancellationToken);

        voucher.IsDeleted = false;
        voucher.DeletedAtUtc = null;
        voucher.DeletedByUserId = null;

        // Saves the cleared markers; the message names the voucher by its VoucherNumber.
        await _db.SaveChangesAsync(cancellationToken);
        return new RestoreResultDto(true, $"Voucher {voucher.VoucherNumber} has been restored.");
    }
}
