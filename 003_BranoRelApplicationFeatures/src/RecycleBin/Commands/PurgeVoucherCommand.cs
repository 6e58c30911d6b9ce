using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Compliance;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Domain.Entities.Notifications;
using BranoRel.Domain.Entities.Payments;
using BranoRel.Application.Features.RecycleBin.Dtos;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace BranoRel.Application.Features.RecycleBin.Commands;

/// <summary>
/// Permanently (physically) deletes a voucher that is already in the Recycle Bin -
/// i.e. it has already been soft-deleted. This is the irreversible counterpart to
/// <see cref="RestoreVoucherCommand"/>: after this, the voucher cannot be brought back
/// (the audit log entry written here is the only trace that it ever existed).
///
/// A voucher with a generated e-Invoice IRN, an active e-Way Bill record, or a payment gateway order,
/// loyalty points transaction or payment proposal still pointing to it is refused.
/// </summary>
public record PurgeVoucherCommand(Guid CompanyId, Guid VoucherId) : IRequest<RestoreResultDto>, ICompanyScopedRequest;

public class PurgeVoucherCommandHandler : IRequestHandler<PurgeVoucherCommand, RestoreResultDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public PurgeVoucherCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<RestoreResultDto> Handle(PurgeVoucherCommand request, CancellationToken cancellationToken)
    {
        // Query filters are bypassed because the voucher is expected to be soft-deleted; without
        // this the Recycle Bin row itself would be invisible and every purge would report not
        // found.
        var voucher = await _db.Vouchers
            .IgnoreQueryFilters()
            .AsNoTracking()
            .FirstOrDefaultAsync(v => v.Id == request.VoucherId && v.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(Domain.Entities.Accounting.Voucher), request.VoucherId);

        // Only a voucher already in the Recycle Bin may be purged, so a live voucher can never be
        // physically deleted in one step.
        if (!voucher.IsDeleted)
            throw new ConflictException(
                $"Voucher {voucher.VoucherNumber} is not in the Recycle Bin - only an already-deleted voucher can be permanently deleted.");

        // Every refusal check runs before any write, so a refused purge leaves the database
        // untouched.
        var refusal = await RefusalAsync(_db, voucher, cancellationToken);
        if (refusal is not null)
            throw new ConflictException(refusal);

        await ExecuteAsync(_db, _currentUser, request.CompanyId, voucher, cancellationToken);

        return new RestoreResultDto(true, $"Voucher {voucher.VoucherNumber} has been permanently deleted.");
    }

    /// <summary>
    /// Shared irreversibility guard - returns why the voucher must not be purged, or null when it may be.
    /// </summary>
    public static async Task<string?> RefusalAsync(
        IApplicationDbContext _db, Domain.Entities.Accounting.Voucher voucher, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(voucher.Irn))
            return $"Voucher {voucher.VoucherNumber} already has a government e-Invoice IRN generated against it and cannot be permanently deleted - that would destroy ConnectERP's own record of the filing (IRN, acknowledgement, QR code), even though the GST department keeps its own copy regardless. Leave it in the Recycle Bin, or check with your GST consultant first.";

        // Only the most recent e-Way Bill record by generation time decides; an older active
        // record is ignored once a later one is cancelled.
        var ewbRecord = await _db.EWayBillRecords
            .AsNoTracking()
            .Where(e => e.VoucherId == voucher.Id)
            .OrderByDescending(e => e.GeneratedAtUtc)
            .FirstOrDefaultAsync(cancellationToken);
        // No record at all, or a latest record that is cancelled, lets the purge continue.
        if (ewbRecord is not null && ewbRecord.Status != EWayBillRecordStatus.Cancelled)
            return $"Voucher {voucher.VoucherNumber} has an active e-Way Bill record (Status: {ewbRecord.Status}" +
                   (ewbRecord.EwbNumber is not null ? $", E-Way Bill No. {ewbRecord.EwbNumber}" : "") +
                   ") and cannot be permanently deleted while that filing is on record. Leave it in the Recycle Bin.";

        // IgnoreQueryFilters - a reference must not be missed just because its row happens to be
        // soft-deleted at the moment.
        if (await _db.PaymentGatewayOrders.IgnoreQueryFilters().AnyAsync(o => o.ReceiptVoucherId == voucher.Id, cancellationToken))
            return $"Voucher {voucher.VoucherNumber} is the receipt voucher for an online payment gateway order and cannot be permanently deleted - that payment record still points to it. Leave it in the Recycle Bin.";

        // Any loyalty transaction blocks, including soft-deleted ones, since query filters are
        // bypassed here too.
        if (await _db.RewardPointTransactions.IgnoreQueryFilters().AnyAsync(t => t.SourceVoucherId == voucher.Id, cancellationToken))
            return $"Voucher {voucher.VoucherNumber} has a loyalty points transaction recorded against it and cannot be permanently deleted - that would corrupt the customer's points history. Leave it in the Recycle Bin.";

        // Matching on PostedVoucherId alone means any proposal that posted this voucher blocks,
        // whatever its current state.
        if (await _db.PaymentProposals.IgnoreQueryFilters().AnyAsync(p => p.PostedVoucherId == voucher.Id, cancellationToken))
            return $"Voucher {voucher.VoucherNumber} was posted from an approved Payment Proposal and cannot be permanently deleted while that approval record still points to it - that would break the Payment Approval audit trail. Leave it in the Recycle Bin.";

        return null;
    }

    /// <summary>
    /// Callers must run RefusalAsync first; this method performs no checks of its own and deletes
    /// unconditionally.
    /// </summary>
    public static async Task ExecuteAsync(
        IApplicationDbContext _db, ICurrentUserService _currentUser,
        Guid companyId, Domain.Entities.Accounting.Voucher voucher, CancellationToken cancellationToken)
    {
        var voucherId = voucher.Id;
        // The snapshot is taken before anything is deleted, because afterwards the voucher row no
        // longer exists to read from.
        var snapshot = JsonSerializer.Serialize(new
        {
            voucher.VoucherNumber,
            voucher.VoucherTypeId,
            voucher.VoucherDate,
            voucher.Status,
            voucher.PartyLedgerId,
            DeletedAtUtc = voucher.DeletedAtUtc,
            DeletedByUserId = voucher.DeletedByUserId,
        });

        // Single transaction covering every step, so the whole thing rolls back together
        // if anything mid-way fails.
        await _db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            // The transaction is opened inside the execution strategy so that a retry replays the
            // whole unit, not a half-finished one.
            await using var transaction = await _db.Database.BeginTransactionAsync(cancellationToken);
            try
            {
                // The audit entry is written first, in the same transaction, so it commits only if
                // the purge itself commits.
                _db.AuditLogs.Add(new AuditLog(
                    _currentUser.UserId, companyId, nameof(Domain.Entities.Accounting.Voucher), voucherId.ToString(),
                    "PermanentlyPurged", null, snapshot, _currentUser.IpAddress));
                // This save is needed because the ExecuteDeleteAsync calls below bypass the change
                // tracker and would not flush the pending audit row.
                await _db.SaveChangesAsync(cancellationToken);

                // Notifications still point at this voucher - remove them first, or deleting the
                // voucher row would violate their foreign key.
                await _db.Notifications.IgnoreQueryFilters()
                    .Where(n => n.VoucherId == voucherId)
                    .ExecuteDeleteAsync(cancellationToken);

                // E-Invoice and e-Way Bill rows are removed even when soft-deleted; RefusalAsync
                // has already ensured none of them is a live filing.
                await _db.EInvoiceRecords.IgnoreQueryFilters()
                    .Where(e => e.VoucherId == voucherId)
                    .ExecuteDeleteAsync(cancellationToken);

                await _db.EWayBillRecords.IgnoreQueryFilters()
                    .Where(e => e.VoucherId == voucherId)
                    .ExecuteDeleteAsync(cancellationToken);

                // Bill allocations referencing this voucher's lines do not cascade - clear every one
                // of them before those lines are deleted below.
                // On the PostgreSQL stand-in the same delete is written with USING (no DELETE alias FROM/JOIN there).
                if (_db.Database.ProviderName == "Npgsql.EntityFrameworkCore.PostgreSQL")
                {
                    await _db.Database.ExecuteSqlInterpolatedAsync($@"
                    DELETE FROM ""BillAllocations"" ba
                    USING ""VoucherLines"" vl
                    WHERE ba.""VoucherLineId"" = vl.""Id"" AND vl.""VoucherId"" = {voucherId}", cancellationToken);
                }
                else
                {
                await _db.Database.ExecuteSqlInterpolatedAsync($@"
                    DELETE ba
                    FROM BillAllocations ba
                    INNER JOIN VoucherLines vl ON ba.VoucherLineId = vl.Id
                    WHERE vl.VoucherId = {voucherId}", cancellationToken);
                }

                // Item lines and voucher lines must go before the voucher row, which they
                // reference.
                await _db.VoucherItemLines
                    .Where(l => l.VoucherId == voucherId)
                    .ExecuteDeleteAsync(cancellationToken);

                await _db.VoucherLines
                    .Where(l => l.VoucherId == voucherId)
                    .ExecuteDeleteAsync(cancellationToken);

                await _db.Vouchers
                    .IgnoreQueryFilters()
                    .Where(v => v.Id == voucherId)
                    .ExecuteDeleteAsync(cancellationToken);

                // Commit happens only after every delete has succeeded; any exception skips it and
                // reaches the rollback.
                await transaction.CommitAsync(cancellationToken);
            }
            catch
            {
                // CancellationToken.None ensures the rollback still runs when the request was
                // cancelled.
                await transaction.RollbackAsync(CancellationToken.None);
                throw;
            }
        });
    }
}
