/*
 * Regularizes a memorandum voucher. It loads the memorandum and checks it, then checks the
 * requested target type, and picks a voucher number. It builds and posts a copy of the voucher and
 * saves that copy together with the memorandum's regularized link in a single SaveChangesAsync
 * call. A number taken from the numbering service is released if any step after the claim fails,
 * and the original exception is then rethrown. Only after a successful save does it try to accrue
 * loyalty points, which is best-effort. It then builds the returned DTO, looking up ledger names
 * and stock item details with one query each.
 */
using System.Runtime.ExceptionServices;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Loyalty.Commands;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Exceptions;
using BranoRel.Application.Features.BranchSync.Policy;

namespace BranoRel.Application.Features.Vouchers.Commands;

/// <summary>
/// Converts a <see cref="VoucherCategory.Memorandum"/> voucher into a real
/// posted voucher of a caller-chosen real voucher type — one transaction:
/// load + copy header/lines/item-lines + bill allocations into a NEW draft,
/// post it (using the TARGET type's own flow — needs-approval/chain), then
/// link the original to it. Numbering: auto-
/// numbered target types get a fresh <c>IVoucherNumberingService.GetNextVoucherNumberAsync</c>
/// number; no-numbering/global target types reuse the ORIGINAL memorandum's own
/// stored number verbatim (the claim only makes sense for an auto-numbered type —
/// never regenerate one for a type that doesn't auto-number).
/// </summary>
public class RegularizeMemorandumVoucherCommandHandler : IRequestHandler<RegularizeMemorandumVoucherCommand, VoucherDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IVoucherNumberingService _numberingService;
    private readonly ISender _sender;
    private readonly ILogger<RegularizeMemorandumVoucherCommandHandler> _logger;

    public RegularizeMemorandumVoucherCommandHandler(
        IApplicationDbContext db,
        IVoucherNumberingService numberingService,
        ISender sender,
        ILogger<RegularizeMemorandumVoucherCommandHandler> logger,
        ICurrentUserService currentUser = null)
    {
        _db = db;
        // Can be null because the constructor parameter defaults to null. It is passed unchanged
        // to the branch-ownership check.
        _currentUser = currentUser;
        _numberingService = numberingService;
        _sender = sender;
        _logger = logger;
    }

    public async Task<VoucherDto> Handle(RegularizeMemorandumVoucherCommand request, CancellationToken cancellationToken)
    {
        // The copy loops below read the type, lines, bill allocations and item lines, so they are
        // loaded eagerly here. The query also filters on CompanyId, so an Id that belongs to
        // another company gives NotFoundException, not a voucher.
        var memo = await _db.Vouchers
            .Include(v => v.VoucherType)
            .Include(v => v.Lines).ThenInclude(l => l.BillAllocations)
            .Include(v => v.ItemLines)
            .FirstOrDefaultAsync(v => v.Id == request.MemorandumVoucherId && v.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(Voucher), request.MemorandumVoucherId);

        // Branch-ownership gate (no-op unless the caller is working at a branch).
        await BranchVoucherOwnership.EnsureChangeableAsync(_db, _currentUser, memo, "regularise", cancellationToken);

        // The null-conditional also rejects a voucher whose VoucherType is missing, because null
        // never equals Memorandum.
        if (memo.VoucherType?.Category != VoucherCategory.Memorandum)
        {
            throw new ValidationException("Only a Memorandum voucher can be regularized.");
        }
        // Stops a second regularization of the same memorandum, which would otherwise create a
        // second real voucher.
        if (memo.IsRegularized)
        {
            throw new ConflictException("This Memorandum voucher has already been regularized.");
        }

        // Scoped to the request's company in the same way as the memorandum lookup.
        var targetType = await _db.VoucherTypes
            .FirstOrDefaultAsync(vt => vt.Id == request.TargetVoucherTypeId && vt.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(VoucherType), request.TargetVoucherTypeId);

        if (targetType.Category == VoucherCategory.Memorandum)
        {
            throw new ValidationException("Choose a real (non-Memorandum) voucher type to regularize this entry into.");
        }
        // After this check the target is either Automatic or a numbering method that reuses the
        // memorandum's stored number.
        if (targetType.NumberingMethod == VoucherNumberingMethod.Manual)
        {
            throw new ValidationException(
                "Regularizing into a manually-numbered voucher type isn't supported yet - please Alter this Memorandum's "
                + "voucher type instead, or pick an automatically-numbered target type.");
        }

        // Nullable because the else branch copies the memorandum's stored number as it is.
        string? voucherNumber;
        // True only once the numbering service has handed out a number. It tells the catch block
        // whether there is a number to release.
        var numberClaimed = false;

        if (targetType.NumberingMethod == VoucherNumberingMethod.Automatic)
        {
            // The claim happens before the try, so if it throws there is nothing to release.
            voucherNumber = await _numberingService.GetNextVoucherNumberAsync(targetType.Id, cancellationToken);
            numberClaimed = true;
        }
        else
        {
            voucherNumber = memo.VoucherNumber;
        }

        Voucher target;
        try
        {
            target = new Voucher(
                memo.CompanyId,
                targetType.Id,
                voucherNumber,
                memo.VoucherDate,
                Guid.NewGuid(),
                memo.Narration,
                memo.ReferenceNumber);

            // Copies each ledger line in its original order, with its bill allocations re-created
            // on the new line.
            foreach (var line in memo.Lines)
            {
                var newLine = target.AddLine(line.LedgerId, line.Side, line.Amount, line.Narration, line.CostCentreId);
                foreach (var allocation in line.BillAllocations)
                {
                    newLine.AllocateToBill(allocation.RefType, allocation.BillReference, allocation.Amount, allocation.DueDate);
                }
            }

            // Item lines are copied field for field, including the inward/outward flag.
            foreach (var itemLine in memo.ItemLines)
            {
                target.AddItemLine(itemLine.StockItemId, itemLine.Quantity, itemLine.Rate, itemLine.Amount, itemLine.Narration, itemLine.IsInward);
            }

            // Carry the memorandum's captured party details over to the new
            // real voucher.
            target.SetPartyDetails(
                memo.BuyerName,
                memo.BuyerAddress,
                memo.BuyerState,
                memo.BuyerGstin,
                memo.ShipToSameAsBuyer,
                memo.ConsigneeName,
                memo.ConsigneeAddress,
                memo.ConsigneeState,
                memo.ConsigneeGstin,
                memo.BuyerPincode,
                memo.BuyerPhoneNumber,
                memo.ConsigneePincode,
                memo.ConsigneePhoneNumber);

            // Posting uses the target type's approval flag and category. As a result the status
            // may not be Posted, and the loyalty check further down depends on that status.
            target.Post(targetType.IsApprovalRequired, targetType.Category);
            _db.Vouchers.Add(target);
            // The memorandum is linked to the new voucher's Id before saving. The new voucher, its
            // lines and the memorandum's regularized state therefore go out in the same
            // SaveChangesAsync call.
            memo.MarkRegularized(target.Id);

            await _db.SaveChangesAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // CancellationToken.None lets the release run even when the request's token is what
            // caused the failure.
            if (numberClaimed)
            {
                try
                {
                    await _numberingService.ReleaseVoucherNumberAsync(targetType.Id, voucherNumber!, CancellationToken.None);
                }
                catch (Exception)
                {
                    // Best-effort: a leaked held-number is recoverable (it just
                    // becomes a harmless gap) and must never mask the REAL
                    // exception that put us in this catch.
                }
            }

            // Rethrowing through ExceptionDispatchInfo keeps the original stack trace after the
            // release attempt.
            ExceptionDispatchInfo.Capture(ex).Throw();
            throw; // unreachable - Capture().Throw() always throws; keeps the definite-assignment analyzer happy
        }

        // Mirrors CreateVoucherCommandHandler: a one-step Sales line earns
        // loyalty rewards; an approval-required line doesn't credit yet (only
        // an Approved voucher does, via ApproveVoucherCommandHandler).
        if (target.Status == VoucherStatus.Posted
            && targetType.Category is VoucherCategory.Sales or VoucherCategory.Receipt)
        {
            // This runs only after the save has succeeded, so an accrual failure is logged and not
            // thrown. A cancellation still propagates, so the caller can see a cancellation even
            // though the voucher was already saved.
            try
            {
                await _sender.Send(new AccrueRewardPointsCommand(request.CompanyId, target.Id), cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Reward-points accrual failed for regularized voucher {VoucherId} (best-effort, save still succeeded)", target.Id);
            }
        }

        // Distinct ledger Ids are resolved in one query. A ledger that is not found is shown as
        // "(unknown ledger)" and does not cause an error.
        var ledgerIds = target.Lines.Select(l => l.LedgerId).Distinct().ToList();
        var ledgerNames = await _db.Ledgers
            .Where(l => ledgerIds.Contains(l.Id))
            .Select(l => new { l.Id, l.Name })
            .ToDictionaryAsync(l => l.Id, l => l.Name, cancellationToken);

        var lines = target.Lines
            .Select(l => new VoucherLineDto(
                l.Id,
                l.LedgerId,
                ledgerNames.GetValueOrDefault(l.LedgerId, "(unknown ledger)"),
                l.Side,
                l.Amount,
                l.Narration,
                l.CostCentreId,
                l.BillAllocations.Select(b => new BillAllocationDto(
                    b.Id,
                    b.RefType,
                    b.BillReference,
                    b.Amount,
                    b.DueDate,
                    b.IsSettled)).ToList()))
            .ToList();

        // Example: lines Debit 100, Debit 50 and Credit 150 give totalDebit 150 and totalCredit
        // 150. Any imbalance is reported as it is, not checked here.
        var totalDebit = lines.Where(l => l.Side == BalanceType.Debit).Sum(l => l.Amount);
        var totalCredit = lines.Where(l => l.Side == BalanceType.Credit).Sum(l => l.Amount);

        // Unit is included so that its Symbol can be read for each item line without further
        // queries.
        var stockItemIds = target.ItemLines.Select(l => l.StockItemId).Distinct().ToList();
        var stockItems = await _db.StockItems
            .Include(s => s.Unit)
            .Where(s => stockItemIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, cancellationToken);

        var itemLines = target.ItemLines.Select(l =>
        {
            // A missing stock item leaves stockItem null. The name then becomes "(unknown item)",
            // and unit symbol, HSN code and GST rate come out null.
            stockItems.TryGetValue(l.StockItemId, out var stockItem);
            return new VoucherItemLineDto(
                l.Id,
                l.StockItemId,
                stockItem?.Name ?? "(unknown item)",
                stockItem?.Unit?.Symbol,
                l.Quantity,
                l.Rate,
                l.Amount,
                l.Narration,
                stockItem?.HsnCode,
                stockItem?.GstRatePercent,
                l.IsInward);
        }).ToList();

        // The type name and category come from targetType, which was loaded earlier, not from a
        // navigation on target. The party fields are read back from target after SetPartyDetails.
        return new VoucherDto(
            target.Id,
            target.CompanyId,
            target.VoucherTypeId,
            targetType.Name,
            targetType.Category,
            target.VoucherNumber,
            target.VoucherDate,
            target.Narration,
            target.ReferenceNumber,
            target.Status,
            totalDebit,
            totalCredit,
            lines,
            itemLines,
            BuyerName: target.BuyerName,
            BuyerAddress: target.BuyerAddress,
            BuyerState: target.BuyerState,
            BuyerGstin: target.BuyerGstin,
            ShipToSameAsBuyer: target.ShipToSameAsBuyer,
            ConsigneeName: target.ConsigneeName,
            ConsigneeAddress: target.ConsigneeAddress,
            ConsigneeState: target.ConsigneeState,
            ConsigneeGstin: target.ConsigneeGstin,
            BuyerPincode: target.BuyerPincode,
            BuyerPhoneNumber: target.BuyerPhoneNumber,
            ConsigneePincode: target.ConsigneePincode,
            ConsigneePhoneNumber: target.ConsigneePhoneNumber);
    }
}
