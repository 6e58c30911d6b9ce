/*
 * Links a company's sync inbox entry to an existing voucher by marking the entry saved with that
 * voucher's id and number. Both lookups are filtered by company, so an id from another company
 * raises NotFoundException. A repeat call naming the same voucher returns true without writing,
 * while an entry already saved to a different voucher raises ConflictException.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.Inbox;

public record CompleteSyncInboxVoucherCommand(
    Guid CompanyId,
    Guid InboxId,
    Guid VoucherId) : IRequest<bool>, ICompanyScopedRequest;

public class CompleteSyncInboxVoucherCommandHandler : IRequestHandler<CompleteSyncInboxVoucherCommand, bool>
{
    private readonly IApplicationDbContext _db;

    public CompleteSyncInboxVoucherCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<bool> Handle(CompleteSyncInboxVoucherCommand request, CancellationToken cancellationToken)
    {
        var inbox = await _db.SyncInboxVouchers
            .FirstOrDefaultAsync(v => v.Id == request.InboxId && v.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(SyncInboxVoucher), request.InboxId);

        // This is a read-only projection of just the id and number. The voucher is not tracked, so
        // only the inbox entry's changes are persisted.
        var voucher = await _db.Vouchers
            .AsNoTracking()
            .Where(v => v.Id == request.VoucherId && v.CompanyId == request.CompanyId)
            .Select(v => new { v.Id, v.VoucherNumber })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException(nameof(Voucher), request.VoucherId);

        if (inbox.Status == SyncInboxStatus.Saved && inbox.ErpVoucherId == voucher.Id)
            return true; // idempotent

        // This is reached only when the saved entry names a different voucher, for example an
        // entry saved as voucher A and then completed with voucher B.
        if (inbox.Status == SyncInboxStatus.Saved)
            throw new ConflictException($"Reference {inbox.ReferenceNumber} was already saved as voucher {inbox.ErpVoucherNumber}.");

        inbox.MarkSaved(voucher.Id, voucher.VoucherNumber);
        await _db.SaveChangesAsync(cancellationToken);
        return true;
    }
}
