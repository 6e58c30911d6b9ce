/*
 * Marks a company's sync inbox entry as discarded, refusing entries already saved as a voucher.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.Inbox;

public record DiscardSyncInboxVoucherCommand(
    Guid CompanyId,
    Guid InboxId) : IRequest<bool>, ICompanyScopedRequest;

public class DiscardSyncInboxVoucherCommandHandler : IRequestHandler<DiscardSyncInboxVoucherCommand, bool>
{
    private readonly IApplicationDbContext _db;

    public DiscardSyncInboxVoucherCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<bool> Handle(DiscardSyncInboxVoucherCommand request, CancellationToken cancellationToken)
    {
        // The company filter means an entry belonging to another company raises NotFoundException
        // rather than being discarded.
        var inbox = await _db.SyncInboxVouchers
            .FirstOrDefaultAsync(v => v.Id == request.InboxId && v.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(SyncInboxVoucher), request.InboxId);

        // Only the Saved status is refused here; any other status goes on to Discard.
        if (inbox.Status == SyncInboxStatus.Saved)
            throw new ConflictException($"Reference {inbox.ReferenceNumber} is already saved as voucher {inbox.ErpVoucherNumber}.");

        // SaveChangesAsync persists the change to the tracked entry, and the handler returns true
        // once it completes.
        inbox.Discard();
        await _db.SaveChangesAsync(cancellationToken);
        return true;
    }
}
