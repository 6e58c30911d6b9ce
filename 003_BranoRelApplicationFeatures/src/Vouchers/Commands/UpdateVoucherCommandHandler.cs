using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Common;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.Vouchers.Commands;

public class UpdateVoucherCommandHandler(
    IApplicationDbContext db,
    ILogger<UpdateVoucherCommandHandler> logger,
    ICurrentUserService currentUser,
    ISender sender)
    : IRequestHandler<UpdateVoucherCommand, VoucherDto>
{
    private readonly IApplicationDbContext _db = db;
    private readonly ILogger<UpdateVoucherCommandHandler> _logger = logger;
    private readonly ICurrentUserService _currentUser = currentUser;
    private readonly ISender _sender = sender;
    public async Task<VoucherDto> Handle(UpdateVoucherCommand request, CancellationToken cancellationToken)
    {
        // Rejects a voucher date backdated past the user's permitted limit.
        // Doesn't depend on anything loaded below.
        await VoucherBackdatingPolicy.EnsureVoucherDateAllowedAsync(_db, _currentUser.UserId, request.VoucherDate, cancellationToken);

        // The whole load/validate/mutate phase AND the SaveChanges run inside an
        // EF Core execution strategy with an explicit transaction, so a retry
        // replays the entire callback from a fresh reload rather than a bare
        // SaveChanges against stale in-memory state.
        return await _db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            // Each attempt of the strategy opens its own transaction, and disposing it without a
            // commit rolls back.
            await using var transaction = await _db.Database.BeginTransactionAsync(cancellationToken);
            var committed = false;
            try
            {
                var (voucher, justPosted) = await LoadAndApplyAsync(request, cancellationToken);

                await _db.SaveChangesAsync(cancellationToken);

                await transaction.CommitAsync(cancellationToken);
                committed = true;

            // A voucher transitioning to Posted accrues Reward Points — done AFTER the
            // commit, and only for Sales / POS / Cash Counter vouchers. Best-effort — a
            // rewards-accrual failure never fails a voucher save that already committed.
            if (justPosted && voucher.VoucherType?.Category is VoucherCategory.Sales or VoucherCategory.PosInvoice)
            {
                // At this point the transaction has already committed, so a failure here can no
                // longer roll anything back. It is only logged. A cancellation still propagates,
                // because the filter lets OperationCanceledException through.
                try
                {
                    await _sender.Send(new Loyalty.Commands.AccrueRewardPointsCommand(request.CompanyId, voucher.Id), cancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Reward-points accrual failed for voucher {VoucherId} (best-effort, save still succeeded)", voucher.Id);
                }
            }

            // Editing an ALREADY-Posted voucher can still change its total, so its points
            // are recalculated from the edited value when reward points are enabled for
            // the company. Same best-effort policy as accrual.
            else if (!justPosted
                && voucher.Status == VoucherStatus.Posted
                && voucher.VoucherType?.Category is VoucherCategory.Sales or VoucherCategory.PosInvoice)
            {
                try
                {
                    // Recalculation is sent only when a company has an enabled settings row. With
                    // no row or a disabled row, the edit finishes without touching points.
                    if (await _db.RewardPointsSettings.AnyAsync(s => s.CompanyId == request.CompanyId && s.IsEnabled, cancellationToken))
                    {
                        await _sender.Send(new Loyalty.Commands.RecalculateRewardPointsCommand(request.CompanyId, voucher.Id), cancellationToken);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Reward-points reconciliation failed for edited voucher {VoucherId} (best-effort, save still succeeded)", voucher.Id);
                }
            }

            // The DTO is built after any points work runs, and it reads from the in-memory
            // voucher. So totals and lines reflect the edit even though the ledger and item names
            // are re-queried.
            return await BuildDtoAsync(voucher, cancellationToken);
        }
            catch (DbUpdateConcurrencyException ex)
            {
                // Rollback uses CancellationToken.None so a cancelled request still releases the
                // transaction instead of abandoning it mid-rollback. The exception is rethrown
                // unchanged, and the execution strategy decides whether to replay the callback.
                await transaction.RollbackAsync(CancellationToken.None);

                // Trace which entities actually failed, then detach the in-memory
                // mutations so a later SaveChanges on this context cannot re-attempt
                // the same failing UPDATE.
                var failed = string.Join(", ",
                    ex.Entries.Select(e => $"{e.Entity.GetType().Name} (State: {e.State})"));
                _logger.LogError(
                    ex,
                    "Concurrency conflict saving voucher {VoucherId}. Failed entries: {Entries}. Message: {Message}",
                    request.VoucherId, failed, ex.Message);

                // ToList snapshots the tracked entries first, because changing an entry's state
                // while enumerating the live tracker would alter the sequence being walked. After
                // this loop the context tracks nothing, so a retry reloads the voucher from the
                // database.
                foreach (var entry in _db.ChangeTracker.Entries().ToList())
                {
                    entry.State = EntityState.Detached;
                }
                throw;
            }
            catch
            {
                // Explicit rollback so a partially-applied edit (line deletes already
                // executed against the DB) can never commit.
                if (!committed)
                    await transaction.RollbackAsync(CancellationToken.None);

                // Detach the in-memory mutations so a retry reloads the voucher from the database.
                foreach (var entry in _db.ChangeTracker.Entries().ToList())
                {
                    entry.State = EntityState.Detached;
                }
                throw;
            }
        });
    }

    private async Task<(Voucher Voucher, bool JustPosted)> LoadAndApplyAsync(
        UpdateVoucherCommand request, CancellationToken cancellationToken)
    {
        // The lookup is filtered on both id and company, so a voucher belonging to another company
        // produces NotFound.
        var voucher = await _db.Vouchers
            .Include(v => v.VoucherType)
            .FirstOrDefaultAsync(v => v.Id == request.VoucherId && v.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(Voucher), request.VoucherId);

        await BranchSync.Policy.BranchVoucherOwnership.EnsureChangeableAsync(_db, _currentUser, voucher, "change", cancellationToken);

        // Cancelled is rejected here, before any validation or write takes place.
        if (voucher.Status == VoucherStatus.Cancelled)
            throw new ConflictException("A cancelled voucher cannot be edited.");

        // ---- Structural validation BEFORE any mutation. ----

        if (voucher.VoucherType?.Category == VoucherCategory.ReversingJournal
            && (request.ApplicableDate is null || request.ApplicableDate <= request.VoucherDate))
        {
            throw new ValidationAppException(new Dictionary<string, string[]>
            {
                ["ApplicableDate"] = new[] { "A Reversing Journal requires an Applicable Date after the voucher date." }
            });
        }

        // Duplicate ledger ids are collapsed before counting. Otherwise two lines on the same
        // ledger would make the count differ from the list size. An empty Lines list gives zero
        // against zero and passes this check.
        var ledgerIds = request.Lines.Select(l => l.LedgerId).Distinct().ToList();
        var ledgerCount = await _db.Ledgers.CountAsync(l => l.CompanyId == request.CompanyId && ledgerIds.Contains(l.Id), cancellationToken);
        // The count is scoped to the company, so a ledger that exists under another company is
        // reported as not found rather than as forbidden.
        if (ledgerCount != ledgerIds.Count)
            throw new NotFoundException(nameof(Domain.Entities.Accounting.Ledger), "one or more of the selected ledgers");

        // Every line's optional Cost Centre must belong to this company too — same
        // "not found, don't reveal existence" story as the ledger check above.
        var costCentreIds = request.Lines
            .Where(l => l.CostCentreId.HasValue)
            .Select(l => l.CostCentreId!.Value)
            .Distinct()
            .ToList();

        if (costCentreIds.Count > 0)
        {
            var validCostCentres = await _db.CostCentres
                .CountAsync(c => c.CompanyId == request.CompanyId && costCentreIds.Contains(c.Id), cancellationToken);
            if (validCostCentres != costCentreIds.Count)
                throw new NotFoundException(nameof(Domain.Entities.Accounting.CostCentre), "one or more of the selected cost centres");
        }

        // Contra lines must all reference Cash-in-Hand or Bank Accounts ledgers.
        if (voucher.VoucherType?.Category == VoucherCategory.Contra)
        {
            var contraCashBankLedgerIds = await BranoRel.Application.Features.Reports.Queries.CashFlowHelper.GetCashAndBankLedgerIdsAsync(_db, request.CompanyId, cancellationToken);
            // This test uses the distinct ledger ids, so a single non-cash, non-bank ledger on any
            // line rejects the whole voucher.
            if (ledgerIds.Any(id => !contraCashBankLedgerIds.Contains(id)))
            {
                throw new ValidationAppException(new Dictionary<string, string[]>
                {
                    ["Lines"] = new[] { "A Contra voucher can only use Cash-in-Hand or Bank Accounts ledgers - every other ledger type belongs on a Payment, Receipt or Journal voucher instead." }
                });
            }
        }

        // Every ItemLine's stock item must belong to this company as well. No
        // stock-balance check here — the edit replaces the voucher's existing
        // stock lines, so a naive `quantity > balance` check would reject a
        // line that the same operation later un-does.
        if (request.ItemLines is { Count: > 0 })
        {
            var stockItemIds = request.ItemLines.Select(l => l.StockItemId).Distinct().ToList();

            var stockItemCount = await _db.StockItems
                .CountAsync(s => s.CompanyId == request.CompanyId && stockItemIds.Contains(s.Id), cancellationToken);
            if (stockItemCount != stockItemIds.Count)
                throw new NotFoundException(nameof(Domain.Entities.Inventory.StockItem), "one or more of the selected stock items");
        }

        // Edit lock for posted vouchers, checked before anything is mutated.
        await VoucherEditLock.EnsureEditAllowedAsync(_db, voucher, request, cancellationToken);

        // Reference-based credit control: an edit that drops a reference link
        // the credit has already been adjusted against is blocked before
        // anything is mutated.
        await BranoRel.Application.Features.Vouchers.Returns.CreditReferenceLock.EnsureEditKeepsSpentAsync(
            _db, request.CompanyId, voucher.Id, voucher.VoucherNumber,
            request.Lines, cancellationToken);

        // Fail loud BEFORE any mutation/SaveChanges runs, using the voucher's current
        // persisted category.
        VoucherIntegrityValidator.Ensure(
            voucher.VoucherType?.Category ?? VoucherCategory.Journal,
            request.Lines,
            request.ItemLines);

        // Dispatch-from + statutory/goods details - same fail-before-any-write
        // placement as the integrity validator above.
        await VoucherComplianceValidator.EnsureDispatchAndStatutoryDetailsAsync(
            _db, voucher.VoucherType?.Category ?? VoucherCategory.Journal, request.CompanyId,
            request.Lines, request.PartyLedgerId, request.BuyerGstin, request.BuyerPincode,
            request.ConsigneePincode, request.TransportMode, request.VehicleNumber, request.TransportDocNo,
            request.DistanceKm, cancellationToken);

        if (request.PartyLedgerId.HasValue)
        {
            var partyLedgerExists = await _db.Ledgers.AnyAsync(
                l => l.Id == request.PartyLedgerId.Value && l.CompanyId == request.CompanyId,
                cancellationToken);
            if (!partyLedgerExists)
                throw new NotFoundException(nameof(Domain.Entities.Accounting.Ledger), request.PartyLedgerId.Value);
        }

        // Audit snapshot of the voucher as it stands before the edit.
        var editAuditBefore = await BranoRel.Application.Features.Vouchers.Common.VoucherEditAudit.CaptureAsync(
            _db, voucher, cancellationToken);

        // ---- Mutations (header fields + full line replacement). ----
        voucher.UpdateDetails(request.VoucherDate, request.Narration, request.ReferenceNumber);
        // A null PartyLedgerId in the request keeps the existing party rather than clearing it.
        voucher.SetPartyLedger(request.PartyLedgerId ?? voucher.PartyLedgerId);
        voucher.LastModifiedAtUtc = DateTimeOffset.UtcNow;

        // ApplicableDate is stored only for Reversing Journals. For other categories, the
        // request's value is ignored.
        if (voucher.VoucherType?.Category == VoucherCategory.ReversingJournal)
            voucher.SetApplicableDate(request.ApplicableDate);

        // The alteration is started before the old item lines are deleted, and it is completed
        // once the new ones are added.
        var salesOrderAlteration = voucher.VoucherType?.Category == VoucherCategory.SalesOrder
            ? await SalesOrderAlteration.BeginAsync(_db, voucher, cancellationToken)
            : null;

        // Delete ALL existing BillAllocation rows for this voucher's lines BY QUERY,
        // BEFORE removing the lines themselves so the query still sees them. The
        // deletes run as single statements (`ExecuteDeleteAsync`); the new rows
        // are AddRange-inserted fresh below.
        var oldLineIds = await _db.VoucherLines
            .Where(l => l.VoucherId == voucher.Id)
            .Select(l => l.Id)
            .ToListAsync(cancellationToken);

        // When the voucher has no lines, both deletes are skipped. This is fine because an empty
        // id list could not match any allocation anyway.
        if (oldLineIds.Count > 0)
        {
            // ExecuteDeleteAsync runs immediately inside the open transaction and bypasses the
            // change tracker. These deletes are already applied before SaveChanges, so only the
            // explicit rollback in the outer catch can undo them. Bill allocations go first
            // because this query filters on line ids that disappear once the lines are deleted.
            await _db.BillAllocations
                .Where(b => oldLineIds.Contains(b.VoucherLineId))
                .ExecuteDeleteAsync(cancellationToken);

            await _db.VoucherLines
                .Where(l => l.VoucherId == voucher.Id)
                .ExecuteDeleteAsync(cancellationToken);
        }

        // Second delete: the voucher's item lines.
        await _db.VoucherItemLines
            .Where(i => i.VoucherId == voucher.Id)
            .ExecuteDeleteAsync(cancellationToken);

        // This runs after the old lines are deleted and before the new ones are added. Any
        // database lookup it makes therefore sees the voucher with none of its own lines.
        await BranoRel.Application.Features.Vouchers.Returns.CreditReferenceGuard.EnsureAsync(
            _db, request.CompanyId, request.Lines, voucher.Id, cancellationToken);

        // Reference-based credit control - keep raised references and apply the
        // voucher-number token to the incoming lines.
        var linesToInsert = BranoRel.Application.Features.Vouchers.Returns.VoucherNumberToken.Apply(
            await BranoRel.Application.Features.Vouchers.Returns.CreditReferenceLock.KeepRaisedReferenceAsync(
                _db, voucher.Id, request.Lines, cancellationToken),
            voucher.VoucherNumber);

        // Auto-Settle FIFO allocation - only when the request asks for it.
        var effectiveLines = request.AutoAllocateBills && voucher.VoucherType is not null
            ? await BillAutoAllocator.WithAutoAllocationsAsync(
                _db, request.CompanyId, voucher.VoucherType.Category, request.VoucherDate,
                voucher.VoucherNumber, voucher.Id, linesToInsert, cancellationToken)
            : linesToInsert;

        foreach (var lineInput in effectiveLines)
        {
            // Amounts are rounded to 2 places with ties going away from zero, so 10.005 becomes
            // 10.01 and -10.005 becomes -10.01. Allocation amounts get the same rounding so they
            // can be compared with their line.
            var roundedAmount = Math.Round(lineInput.Amount, 2, MidpointRounding.AwayFromZero);
            var line = voucher.AddLine(lineInput.LedgerId, lineInput.Side, roundedAmount, lineInput.Narration, lineInput.CostCentreId);

            if (lineInput.BillAllocations is { Count: > 0 })
            {
                foreach (var alloc in lineInput.BillAllocations)
                {
                    line.AllocateToBill(alloc.RefType, alloc.BillReference,
                        Math.Round(alloc.Amount, 2, MidpointRounding.AwayFromZero), alloc.DueDate);
                }
            }
        }

        if (request.ItemLines is { Count: > 0 })
        {
            foreach (var itemInput in request.ItemLines)
            {
                voucher.AddItemLine(itemInput.StockItemId, itemInput.Quantity, itemInput.Rate, itemInput.Amount, itemInput.Narration, itemInput.IsInward);
            }
        }

        // Sales orders: finish the alteration begun above with the new item lines.
        await (salesOrderAlteration?.CompleteAsync(request.ItemLines, cancellationToken) ?? Task.CompletedTask);

        // The lines were created through the voucher aggregate, while the old rows were deleted by
        // query rather than through tracking. So each new line, item line and allocation must be
        // added explicitly to be inserted on SaveChanges.
        _db.VoucherLines.AddRange(voucher.Lines);
        _db.VoucherItemLines.AddRange(voucher.ItemLines);
        _db.BillAllocations.AddRange(voucher.Lines.SelectMany(l => l.BillAllocations));

        voucher.SetPartyDetails(
            request.BuyerName, request.BuyerAddress, request.BuyerState, request.BuyerGstin,
            request.ShipToSameAsBuyer, request.ConsigneeName, request.ConsigneeAddress, request.ConsigneeState, request.ConsigneeGstin,
            request.BuyerPincode, request.BuyerPhoneNumber, request.ConsigneePincode, request.ConsigneePhoneNumber);

        // Dispatch-from + statutory/goods details.
        voucher.SetDispatchAndTransportDetails(
            request.DispatchFromAddress, request.DispatchFromPincode, request.DispatchFromState,
            request.TransportMode, request.VehicleNumber, request.VehicleType, request.TransporterId,
            request.TransporterName, request.TransportDocNo, request.TransportDocDate, request.DistanceKm);

        // Draft and PendingApproval vouchers are posted by this edit, which may apply the voucher
        // type's approval requirement. Vouchers that are already Posted only have their balance
        // rechecked. The null-forgiving VoucherType here depends on the Include at load time.
        var shouldPostNow = voucher.Status == VoucherStatus.Draft || voucher.Status == VoucherStatus.PendingApproval;

        if (shouldPostNow)
        {
            voucher.Post(voucher.VoucherType!.IsApprovalRequired, voucher.VoucherType!.Category);
        }
        else
        {
            voucher.RevalidateBalance(voucher.VoucherType!.Category);
        }

        // Whether THIS call moved the voucher into Posted (drives reward-points accrual).
        var justPosted = shouldPostNow && voucher.Status == VoucherStatus.Posted;

        // Audit log: the before-snapshot captured above against the edited voucher.
        await BranoRel.Application.Features.Vouchers.Common.VoucherEditAudit.AddAsync(
            _db, _currentUser, voucher, editAuditBefore,
            BranoRel.Application.Features.Vouchers.Common.VoucherEditAudit.Of(voucher), cancellationToken);

        return (voucher, justPosted);
    }

    private async Task<VoucherDto> BuildDtoAsync(Voucher voucher, CancellationToken cancellationToken)
    {
        // FirstAsync throws if the voucher type row is missing. This method does not check for
        // that case.
        var voucherType = await _db.VoucherTypes.FirstAsync(
            vt => vt.Id == voucher.VoucherTypeId, cancellationToken);

        var ledgerIds = voucher.Lines.Select(l => l.LedgerId).Distinct().ToList();
        // The names lookup is not filtered by company. Missing names fall back to a placeholder,
        // as they do for stock items below.
        var ledgerNames = await _db.Ledgers
            .Where(l => ledgerIds.Contains(l.Id))
            .Select(l => new { l.Id, l.Name })
            .ToDictionaryAsync(l => l.Id, l => l.Name, cancellationToken);

        var lineDtos = voucher.Lines.Select(l => new VoucherLineDto(
            l.Id, l.LedgerId, ledgerNames.GetValueOrDefault(l.LedgerId, "(unknown ledger)"),
            l.Side, l.Amount, l.Narration, l.CostCentreId,
            l.BillAllocations.Select(b => new BillAllocationDto(
                b.Id, b.RefType, b.BillReference, b.Amount, b.DueDate, b.IsSettled)).ToList())).ToList();

        // Totals come from the rounded stored amounts, so the debit and credit figures match what
        // was saved.
        var totalDebit = lineDtos.Where(l => l.Side == BalanceType.Debit).Sum(l => l.Amount);
        var totalCredit = lineDtos.Where(l => l.Side == BalanceType.Credit).Sum(l => l.Amount);

        var stockItemIds = voucher.ItemLines.Select(l => l.StockItemId).Distinct().ToList();
        var stockItems = await _db.StockItems.Include(s => s.Unit)
            .Where(s => stockItemIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, cancellationToken);

        var itemLineDtos = voucher.ItemLines.Select(l =>
        {
            stockItems.TryGetValue(l.StockItemId, out var item);
            return new VoucherItemLineDto(l.Id, l.StockItemId, item?.Name ?? "(unknown item)", item?.Unit?.Symbol,
                l.Quantity, l.Rate, l.Amount, l.Narration, item?.HsnCode, item?.GstRatePercent, l.IsInward);
        }).ToList();

        string? partyLedgerName = null;
        if (voucher.PartyLedgerId.HasValue)
            partyLedgerName = await _db.Ledgers.Where(l => l.Id == voucher.PartyLedgerId.Value)
                .Select(l => l.Name).FirstOrDefaultAsync(cancellationToken);

        return new VoucherDto(
            voucher.Id, voucher.CompanyId, voucher.VoucherTypeId, voucherType.Name, voucherType.Category,
            voucher.VoucherNumber, voucher.VoucherDate, voucher.Narration, voucher.ReferenceNumber,
            voucher.Status, totalDebit, totalCredit, lineDtos, itemLineDtos,
            voucher.Irn, voucher.IrnAckNo, voucher.IrnAckDate, voucher.IrnQrCode,
            voucher.BuyerName, voucher.BuyerAddress, voucher.BuyerState, voucher.BuyerGstin, voucher.ShipToSameAsBuyer,
            voucher.ConsigneeName, voucher.ConsigneeAddress, voucher.ConsigneeState, voucher.ConsigneeGstin,
            voucher.BuyerPincode, voucher.BuyerPhoneNumber, voucher.ConsigneePincode, voucher.ConsigneePhoneNumber,
            voucher.DispatchFromAddress, voucher.DispatchFromPincode,
            voucher.TransportMode, voucher.VehicleNumber, voucher.VehicleType, voucher.TransporterId, voucher.TransporterName,
            voucher.TransportDocNo, voucher.TransportDocDate, voucher.DistanceKm,
            voucher.ApplicableDate, voucher.IsRegularized, voucher.RegularizedIntoVoucherId, voucher.PartyLedgerId,
            partyLedgerName,
            null, null, null, null, null, null, null, null, null, null, null, null,
            voucher.DispatchFromState,
            voucher.CashierShiftId, voucher.CashierName);
    }
}
