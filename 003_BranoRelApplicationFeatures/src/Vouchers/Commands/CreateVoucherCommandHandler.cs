/*
 * Creates and posts an accounting voucher from a command, returning a DTO of what was saved. A
 * repeat request with the same idempotency key and company returns the already stored voucher
 * instead of creating a second one. Before anything is written, the handler checks referenced
 * entities, category rules and compliance details in sequence; it then assigns a number, builds
 * the voucher, updates the cashier shift and source order, and queues alerts in a single
 * SaveChanges. An auto-issued number is handed back if any step inside the save block throws.
 * After a successful save, Sales, POS and Credit Note vouchers trigger e-invoice and loyalty
 * commands whose failures are only logged.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Numbering;
using BranoRel.Application.Features.Notifications.Common;
using BranoRel.Application.Features.Reports.Queries;
using BranoRel.Application.Features.Vouchers.Common;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Application.Features.Vouchers.Returns;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Pos;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.Vouchers.Commands;

public class CreateVoucherCommandHandler : IRequestHandler<CreateVoucherCommand, VoucherDto>
{
    /// <summary>
    /// Every lookup, the new voucher, shift totals, the source order update and the alerts go
    /// through this one context, so they are persisted together by the single SaveChangesAsync in
    /// Handle.
    /// </summary>
    private readonly IApplicationDbContext _db;
    private readonly IVoucherNumberingService _numberingService;
    /// <summary>
    /// Used only after the save, to dispatch follow-up commands whose failures must not undo the
    /// stored voucher.
    /// </summary>
    private readonly MediatR.ISender _sender;
    private readonly ICurrentUserService _currentUser;
    private readonly Microsoft.Extensions.Logging.ILogger<CreateVoucherCommandHandler> _logger;

    public CreateVoucherCommandHandler(IApplicationDbContext db, IVoucherNumberingService numberingService, MediatR.ISender sender, ICurrentUserService currentUser, Microsoft.Extensions.Logging.ILogger<CreateVoucherCommandHandler> logger)
    {
        _db = db;
        _numberingService = numberingService;
        _sender = sender;
        _currentUser = currentUser;
        _logger = logger;
    }

    /// <summary>
    /// Order matters: nothing numbered or tracked is touched until every read-only check has
    /// passed, so a validation failure before numbering leaves nothing to release.
    /// </summary>
    public async Task<VoucherDto> Handle(CreateVoucherCommand request, CancellationToken cancellationToken)
    {
        // The idempotency lookup is scoped to the company, so the same key used by two companies
        // creates two vouchers.
        var existing = await _db.Vouchers.FirstOrDefaultAsync(
            v => v.IdempotencyKey == request.IdempotencyKey && v.CompanyId == request.CompanyId, cancellationToken);
        // A replayed request skips every validation below and returns whatever was stored first,
        // even if this request's lines differ.
        if (existing is not null)
        {
            return await BuildDtoAsync(existing, cancellationToken);
        }

        // Backdate window: the voucher date must be allowed for the current user.
        await VoucherBackdatingPolicy.EnsureVoucherDateAllowedAsync(_db, _currentUser.UserId, request.VoucherDate, cancellationToken);

        var voucherType = await _db.VoucherTypes.FirstOrDefaultAsync(
            vt => vt.Id == request.VoucherTypeId && vt.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(VoucherType), request.VoucherTypeId);

        // Distinct makes two lines on the same ledger count once; for example, lines on ledgers A,
        // A and B give two ids, so exactly two company ledgers must be found or the request fails.
        var ledgerIds = request.Lines.Select(l => l.LedgerId).Distinct().ToList();
        var foundLedgers = await _db.Ledgers.CountAsync(
            l => l.CompanyId == request.CompanyId && ledgerIds.Contains(l.Id), cancellationToken);
        if (foundLedgers != ledgerIds.Count)
        {
            throw new NotFoundException(nameof(Ledger), "one or more of the selected ledgers");
        }

        // Credit/Debit Note reference integrity against the referenced
        // original invoice.
        await CreditReferenceGuard.EnsureAsync(_db, request.CompanyId, request.Lines, null, cancellationToken);

        // Cost Centre integrity: every stamped line must point at a real
        // cost centre of this company.
        var costCentreIds = request.Lines
            .Where(l => l.CostCentreId.HasValue).Select(l => l.CostCentreId!.Value).Distinct().ToList();
        // Lines without a cost centre are not checked, and when no line carries one the query is
        // skipped entirely.
        if (costCentreIds.Count > 0)
        {
            var foundCostCentres = await _db.CostCentres.CountAsync(
                c => c.CompanyId == request.CompanyId && costCentreIds.Contains(c.Id), cancellationToken);
            if (foundCostCentres != costCentreIds.Count)
            {
                throw new NotFoundException(nameof(CostCentre), "one or more of the selected cost centres");
            }
        }

        // Contra vouchers may only touch Cash-in-Hand and Bank Accounts ledgers.
        if (voucherType.Category == VoucherCategory.Contra)
        {
            // The check uses the distinct ledger ids from all lines, so a single line on any other
            // ledger rejects the whole Contra voucher.
            var cashBankLedgerIds = await CashFlowHelper.GetCashAndBankLedgerIdsAsync(_db, request.CompanyId, cancellationToken);
            if (ledgerIds.Any(id => !cashBankLedgerIds.Contains(id)))
            {
                throw new ValidationAppException(new Dictionary<string, string[]>
                {
                    ["Lines"] = new[] { "A Contra voucher can only use Cash-in-Hand or Bank Accounts ledgers - every other ledger type belongs on a Payment, Receipt or Journal voucher instead." }
                });
            }
        }

        // Null or empty item lines skip the stock item check; the same count-against-distinct-ids
        // rule as for ledgers applies.
        if (request.ItemLines is { Count: > 0 })
        {
            var stockItemIds = request.ItemLines.Select(l => l.StockItemId).Distinct().ToList();
            var foundItems = await _db.StockItems.CountAsync(
                s => s.CompanyId == request.CompanyId && stockItemIds.Contains(s.Id), cancellationToken);
            if (foundItems != stockItemIds.Count)
            {
                throw new NotFoundException(nameof(BranoRel.Domain.Entities.Inventory.StockItem), "one or more of the selected stock items");
            }
        }

        // A bill converted from a sales order must be billable; the order's
        // dispatch/transport details carry over as the default.
        Voucher? sourceOrder = null;
        // The source order must belong to the same company; the guard then decides from its state
        // and this voucher's category whether it may be billed.
        if (request.SourceSalesOrderVoucherId is not null)
        {
            sourceOrder = await _db.Vouchers.Include(v => v.VoucherType)
                .FirstOrDefaultAsync(v => v.Id == request.SourceSalesOrderVoucherId.Value && v.CompanyId == request.CompanyId, cancellationToken)
                ?? throw new NotFoundException(nameof(Voucher), request.SourceSalesOrderVoucherId.Value);
            SalesOrderBillingGuard.EnsureBillable(sourceOrder, voucherType.Category);
        }

        // Without a source order the request's transport values are used as sent; with one, they
        // are merged with the order's values by SalesOrderDispatchCarryOver.
        var transport = sourceOrder is null
            ? new DispatchTransportValues(request.DispatchFromAddress, request.DispatchFromPincode, request.DispatchFromState, request.TransportMode,
                request.VehicleNumber, request.VehicleType, request.TransporterId, request.TransporterName, request.TransportDocNo, request.TransportDocDate, request.DistanceKm)
            : SalesOrderDispatchCarryOver.Merge(
                new DispatchTransportValues(request.DispatchFromAddress, request.DispatchFromPincode, request.DispatchFromState, request.TransportMode,
                    request.VehicleNumber, request.VehicleType, request.TransporterId, request.TransporterName, request.TransportDocNo, request.TransportDocDate, request.DistanceKm),
                sourceOrder);

        // Source integrity of the voucher's lines and item lines.
        VoucherIntegrityValidator.Ensure(voucherType.Category, request.Lines, request.ItemLines);

        // Statutory dispatch/compliance details.
        await VoucherComplianceValidator.EnsureDispatchAndStatutoryDetailsAsync(
            _db, voucherType.Category, request.CompanyId, request.Lines, request.PartyLedgerId ?? sourceOrder?.PartyLedgerId, request.BuyerGstin,
            request.BuyerPincode, request.ConsigneePincode, transport.TransportMode, transport.VehicleNumber, transport.TransportDocNo,
            transport.DistanceKm, cancellationToken);

        // This check runs only when the request names a party; a party inherited from the source
        // order was already tied to the company through that order.
        if (request.PartyLedgerId.HasValue && !await _db.Ledgers.AnyAsync(l => l.Id == request.PartyLedgerId.Value && l.CompanyId == request.CompanyId, cancellationToken))
        {
            throw new NotFoundException(nameof(Ledger), request.PartyLedgerId.Value);
        }

        bool autoNumbered = false;
        string voucherNumber;
        // A whitespace-only manual number counts as absent and falls through to automatic
        // numbering.
        if (!string.IsNullOrWhiteSpace(request.ManualVoucherNumber))
        {
            // The trimmed input is passed through the branch numbering helper, and its return
            // value, not the raw input, is what gets the series check, the uniqueness check and
            // storage.
            var manualNumber = await BranoRel.Application.Features.BranchSync.Numbering.BranchNumbering.StampManualNumberAsync(_db, request.CompanyId, request.ManualVoucherNumber.Trim(), cancellationToken);
            await BranoRel.Application.Features.BranchSync.Numbering.BranchSeriesRules.EnsureHqNumberAllowedAsync(_db, request.CompanyId, manualNumber, cancellationToken);
            // Uniqueness is per company and voucher type, so the same number may exist under a
            // different voucher type.
            if (await _db.Vouchers.AnyAsync(v => v.CompanyId == request.CompanyId && v.VoucherTypeId == request.VoucherTypeId && v.VoucherNumber == manualNumber, cancellationToken))
            {
                throw new ConflictException($"Voucher number '{manualNumber}' already exists for this voucher type.");
            }
            voucherNumber = manualNumber;
        }
        else
        {
            // A type configured for manual numbering refuses a request without a manual number
            // instead of drawing one from the series.
            if (voucherType.NumberingMethod == VoucherNumberingMethod.Manual)
            {
                throw new ValidationAppException(new Dictionary<string, string[]>
                {
                    ["ManualVoucherNumber"] = new[] { "A voucher number is required for manually-numbered voucher types." }
                });
            }
            // From here on, autoNumbered signals the catch filter below that this number was
            // issued and must be given back if the save block fails.
            voucherNumber = await _numberingService.GetNextVoucherNumberAsync(request.VoucherTypeId, cancellationToken);
            autoNumbered = true;
        }

        Voucher voucher;
        // The checks at the top of this block run after numbering, so a failure here hands the
        // auto-issued number back through the catch filter.
        try
        {
            if (voucherType.IsNarrationMandatory && string.IsNullOrWhiteSpace(request.Narration))
            {
                throw new ValidationAppException(new Dictionary<string, string[]>
                {
                    ["Narration"] = new[] { "Narration is mandatory for this voucher type." }
                });
            }
            if (voucherType.Category == VoucherCategory.ReversingJournal)
            {
                // The applicable date must be strictly later; an applicable date equal to the
                // voucher date is rejected.
                if (request.ApplicableDate is null || request.ApplicableDate <= request.VoucherDate)
                {
                    throw new ValidationAppException(new Dictionary<string, string[]>
                    {
                        ["ApplicableDate"] = new[] { "A Reversing Journal requires an Applicable Date after the voucher date." }
                    });
                }
            }

            voucher = new Voucher(request.CompanyId, request.VoucherTypeId, voucherNumber, request.VoucherDate, request.IdempotencyKey, request.Narration, request.ReferenceNumber);
            // The signed-in user takes precedence over the request's value; when both are null the
            // creator is left unset.
            var createdByUserId = _currentUser.UserId ?? request.CreatedByUserId;
            if (createdByUserId.HasValue) voucher.CreatedByUserId = createdByUserId.Value;
            // Applicable Date is a Reversing-only concept.
            if (voucherType.Category == VoucherCategory.ReversingJournal)
            {
                voucher.SetApplicableDate(request.ApplicableDate);
            }
            // A party named in the request wins; otherwise the source order's party is used, or
            // none at all.
            voucher.SetPartyLedger(request.PartyLedgerId ?? sourceOrder?.PartyLedgerId);

            // Every later step, including auto-allocation and line creation, works on the lines
            // returned here rather than on request.Lines.
            var lines = VoucherNumberToken.Apply(request.Lines, voucherNumber);

            // Optional server-side bill allocation of loose lines against
            // open bills.
            lines = request.AutoAllocateBills
                ? await BillAutoAllocator.WithAutoAllocationsAsync(
                    _db, request.CompanyId, voucherType.Category, request.VoucherDate, voucherNumber, null, lines, cancellationToken)
                : lines;

            // Lines are added in the order the list supplies them, and each bill allocation
            // attaches to the line just added.
            foreach (var line in lines)
            {
                // Round every money value to the smallest currency unit so client
                // float/decimal arithmetic can never widen the debit/credit gap.
                var amount = Math.Round(line.Amount, 2, MidpointRounding.AwayFromZero);
                var addedLine = voucher.AddLine(line.LedgerId, line.Side, amount, line.Narration, line.CostCentreId);
                if (line.BillAllocations is { Count: > 0 })
                {
                    foreach (var bill in line.BillAllocations)
                    {
                        // Allocation amounts are rounded the same way as their line, so a line of
                        // 99.995 and an allocation of 99.995 both store 99.99 or both 100.00.
                        addedLine.AllocateToBill(bill.RefType, bill.BillReference, Math.Round(bill.Amount, 2, MidpointRounding.AwayFromZero), bill.DueDate);
                    }
                }
            }

            if (request.ItemLines is { Count: > 0 })
            {
                foreach (var item in request.ItemLines)
                {
                    // Item line quantity, rate and amount are stored as sent, without the rounding
                    // applied to ledger lines.
                    voucher.AddItemLine(item.StockItemId, item.Quantity, item.Rate, item.Amount, item.Narration, item.IsInward);
                }
            }

            voucher.SetPartyDetails(request.BuyerName, request.BuyerAddress, request.BuyerState, request.BuyerGstin,
                request.ShipToSameAsBuyer, request.ConsigneeName, request.ConsigneeAddress, request.ConsigneeState, request.ConsigneeGstin,
                request.BuyerPincode, request.BuyerPhoneNumber, request.ConsigneePincode, request.ConsigneePhoneNumber);
            voucher.SetDispatchAndTransportDetails(
                transport.DispatchFromAddress, transport.DispatchFromPincode, transport.DispatchFromState,
                transport.TransportMode, transport.VehicleNumber, transport.VehicleType, transport.TransporterId, transport.TransporterName,
                transport.TransportDocNo, transport.TransportDocDate, transport.DistanceKm);

            // Cashier Shift: stamped only when the request names a shift or cashier.
            if (request.CashierShiftId is not null || !string.IsNullOrWhiteSpace(request.CashierName))
            {
                voucher.SetCashierShift(request.CashierShiftId, request.CashierName);
            }

            // Posting takes the type's approval flag and category; it runs after every line and
            // detail is attached so that it sees the complete voucher.
            voucher.Post(voucherType.IsApprovalRequired, voucherType.Category);
            _db.Vouchers.Add(voucher);

            // Record the voucher on the active shift's running totals: tender
            // on a cash ledger counts as liquid, other sale tender as deferred.
            // A credit note's tender legs sit on the credit side.
            if (request.CashierShiftId.HasValue && voucherType.Category is VoucherCategory.Sales or VoucherCategory.CreditNote or VoucherCategory.PosInvoice)
            {
                var shift = await _db.CashierShifts.FirstOrDefaultAsync(s => s.Id == request.CashierShiftId.Value && s.CompanyId == request.CompanyId, cancellationToken);
                // A shift that is missing, belongs to another company or is not Open is skipped
                // silently rather than failing the voucher.
                if (shift is { Status: ShiftStatus.Open })
                {
                    var cashLedgerIds = await CashFlowHelper.GetCashLedgerIdsAsync(_db, request.CompanyId, cancellationToken);
                    var isReturn = voucherType.Category == VoucherCategory.CreditNote;
                    decimal liquid = 0m, @deferred = 0m;
                    var tenderSide = isReturn ? BalanceType.Credit : BalanceType.Debit;
                    // Totals come from request.Lines, not the auto-allocated lines. For example, a
                    // Sales voucher debiting a cash ledger 500 and a card ledger 300 records
                    // liquid 500 and deferred 300.
                    foreach (var line in request.Lines.Where(l => l.Side == tenderSide))
                    {
                        var lineAmount = Math.Round(line.Amount, 2, MidpointRounding.AwayFromZero);
                        if (cashLedgerIds.Contains(line.LedgerId))
                        {
                            liquid += lineAmount;
                        }
                        else if (!isReturn)
                        {
                            @deferred += lineAmount;
                        }
                    }
                    shift.RecordTransaction(liquid, 0m, 0m, @deferred, isReturn);
                }
            }

            // Close the source Sales Order when this voucher is a Sales Bill
            // converted from one -- one save, same unit of work.
            if (sourceOrder is not null)
            {
                // The source order is tracked from its earlier query, so marking it converted and
                // copying delivery details are saved by the same SaveChangesAsync as the new
                // voucher.
                sourceOrder.MarkConvertedToInvoice(voucher.Id);
                SalesOrderDispatchCarryOver.CopyDeliveryDetails(sourceOrder, voucher);
            }

            // Order/invoice workflow alerts -- best-effort: a notification
            // hiccup must never cost the saved voucher.
            await AddOrderAndInvoiceAlertsAsync(request, voucher, voucherType, sourceOrder, cancellationToken);

            await _db.SaveChangesAsync(cancellationToken);
        }
        catch when (autoNumbered)
        {
            // Save/Post failed after number issuance -- give the number back
            // so the next successful save reuses it. Best effort.
            try
            {
                // CancellationToken.None lets the release run even when the failure was a
                // cancellation of the request token.
                await _numberingService.ReleaseVoucherNumberAsync(request.VoucherTypeId, voucherNumber, CancellationToken.None);
            }
            catch (Exception releaseError)
            {
                _logger.LogWarning(releaseError, "Voucher number {Number} could not be given back", voucherNumber);
            }
            throw;
        }

        // e-Invoice record provisioning: post-save and best-effort.
        if (voucherType.Category is VoucherCategory.Sales or VoucherCategory.PosInvoice)
        {
            try
            {
                await _sender.Send(new BranoRel.Application.Features.Compliance.Commands.AutoGenerateEInvoiceRecordCommand(request.CompanyId, voucher.Id), cancellationToken);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                _logger.LogWarning(error, "e-Invoice auto-provisioning failed for voucher {VoucherId} (best-effort, invoice still saved)", voucher.Id);
            }
        }

        // Loyalty accrual: post-save and best-effort -- a loyalty hiccup must
        // never cost a saved invoice.
        if (voucherType.Category is
            VoucherCategory.Sales or VoucherCategory.CreditNote or VoucherCategory.PosInvoice)
        {
            try
            {
                await _sender.Send(new BranoRel.Application.Features.Loyalty.Commands.AccrueRewardPointsCommand(request.CompanyId, voucher.Id), cancellationToken);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                _logger.LogWarning(error, "Reward-points accrual failed for voucher {VoucherId} (best-effort, invoice still saved)", voucher.Id);
            }
        }

        // The already loaded type name is passed in so the DTO builder skips that lookup.
        return await BuildDtoAsync(voucher, cancellationToken, voucherType.Name);
    }

    /// <summary>
    /// Workflow alerts for orders and invoices: a placed order pings office
    /// staff and the order's dealer; a generated invoice pings its dealer.
    /// Any failure is logged and never costs the voucher.
    /// </summary>
    private async Task AddOrderAndInvoiceAlertsAsync(
        CreateVoucherCommand request, Voucher voucher, VoucherType voucherType,
        Voucher? sourceOrder, CancellationToken ct)
    {
        try
        {
            // Sales orders alert both the party's dealer and office staff; Sales and POS invoices
            // alert only portal ledgers; every other category adds no alerts.
            if (voucherType.Category == VoucherCategory.SalesOrder)
            {
                // A null item list is treated as empty, so the order value and item count become
                // whatever the helper gives for no items.
                var itemLines = request.ItemLines ?? [];
                var value = await OrderNotifications.OrderValueAsync(
                    _db, itemLines.Select(i => (i.StockItemId, i.Amount)), ct);
                var actorId = _currentUser.UserId ?? request.CreatedByUserId;

                var actor = actorId is null
                    ? null
                    : await _db.Users.AsNoTracking()
                        .Where(u => u.Id == actorId.Value)
                        .Select(u => new { u.FullName, u.PartyLedgerId })
                        .FirstOrDefaultAsync(ct);
                // The actor counts as a dealer only when their user record has a party ledger; an
                // unknown or unresolved actor is treated as staff.
                var actorIsDealer = actor?.PartyLedgerId.HasValue == true;

                // Fall back to the party ledger's name when no buyer name was sent.
                var buyerName = request.BuyerName;
                // The ledger name replaces an empty buyer name only when the voucher has a party;
                // otherwise an empty string is passed to the staff message.
                if (string.IsNullOrWhiteSpace(buyerName) && voucher.PartyLedgerId.HasValue)
                {
                    buyerName = await _db.Ledgers.AsNoTracking()
                        .Where(l => l.Id == voucher.PartyLedgerId.Value)
                        .Select(l => l.Name)
                        .FirstOrDefaultAsync(ct);
                }

                // The dealer alert depends on the voucher's stored party, which may have been
                // inherited from a source order.
                if (voucher.PartyLedgerId.HasValue)
                {
                    var (dealerTitle, dealerBody) = OrderNotifications.OrderReceivedForDealer(voucher.VoucherNumber, itemLines.Count, value);
                    await OrderNotifications.AddDealerAlertAsync(_db, request.CompanyId, voucher.PartyLedgerId.Value, voucher.Id, dealerTitle, dealerBody, ct);
                }
                var (staffTitle, staffBody) = OrderNotifications.NewOrderForStaff(
                    voucher.VoucherNumber, buyerName ?? string.Empty,
                    itemLines.Count, value, actorIsDealer, actorIsDealer ? null : actor?.FullName);
                await OrderNotifications.AddOfficeOrderAlertsAsync(
                    _db, request.CompanyId, voucher.Id, staffTitle, staffBody,
                    actorIsDealer ? null : actorId, ct);
            }
            else if (voucherType.Category is VoucherCategory.Sales or VoucherCategory.PosInvoice)
            {
                // An order-converted invoice pings the dealer its order
                // belonged to; others consider the debit-side ledgers. Only
                // portal ledgers among them are pinged.
                var debitLines = request.Lines.Where(l => l.Side == BalanceType.Debit).ToList();
                var candidates = new List<Guid>();
                // A known party, whether from the request or the source order, is the only
                // candidate; with no party, every debit-side ledger becomes one, duplicates
                // included.
                var expected = request.PartyLedgerId ?? sourceOrder?.PartyLedgerId;
                if (expected is not null)
                {
                    candidates.Add(expected.Value);
                }
                else
                {
                    candidates.AddRange(debitLines.Select(l => l.LedgerId));
                }
                // Only ledgers the helper identifies as portal ledgers receive an alert; the rest
                // of the candidates are dropped.
                var receivers = await OrderNotifications.PortalLedgersAsync(_db, candidates, ct);
                foreach (var ledgerId in receivers)
                {
                    // Falls back to the sum of all debit lines when the receiver has none of its
                    // own; for example, a party with no debit line, with debits of 1000 and 180 on
                    // other ledgers, is reported 1180.
                    var debitTotal = debitLines.Where(l => l.LedgerId == ledgerId).Sum(l => l.Amount);
                    if (debitTotal <= 0m)
                    {
                        debitTotal = debitLines.Sum(l => l.Amount);
                    }
                    var (title, body) = OrderNotifications.InvoiceGeneratedForDealer(
                        voucher.VoucherNumber, Math.Round(debitTotal, 2, MidpointRounding.AwayFromZero), sourceOrder?.VoucherNumber);
                    await OrderNotifications.AddDealerAlertAsync(_db, request.CompanyId, ledgerId, voucher.Id, title, body, ct);
                }
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _logger.LogWarning(error, "Order / invoice alerts could not be prepared for voucher {VoucherId} (voucher still saved)", voucher.Id);
        }
    }

    /// <summary>
    /// Builds the response from a voucher that is either freshly created with its lines in memory
    /// or loaded by the idempotency lookup without them; the persisted rows are queried only when
    /// the in-memory collection is empty.
    /// </summary>
    private async Task<VoucherDto> BuildDtoAsync(Voucher voucher, CancellationToken cancellationToken, string? voucherTypeName = null)
    {
        // FirstAsync throws if the voucher type row no longer exists; a passed-in name skips this
        // query.
        voucherTypeName ??= await _db.VoucherTypes
            .Where(vt => vt.Id == voucher.VoucherTypeId)
            .Select(vt => vt.Name)
            .FirstAsync(cancellationToken);

        // Reload the persisted lines so the DTO reflects what was actually saved;
        // a voucher already loaded with its lines reuses them.
        var lines = voucher.Lines.Count > 0
            ? voucher.Lines
            : await _db.VoucherLines.Where(l => l.VoucherId == voucher.Id).ToListAsync(cancellationToken);
        var lineIds = lines.Select(l => l.Id).ToList();
        // Uses the same Lines.Count test as the line choice above, so lines and allocations always
        // come from the same source.
        var allocations = voucher.Lines.Count > 0
            ? voucher.Lines.SelectMany(l => l.BillAllocations)
            : await _db.BillAllocations.Where(b => lineIds.Contains(b.VoucherLineId)).ToListAsync(cancellationToken);
        var allocationsByLine = allocations
            .GroupBy(b => b.VoucherLineId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Ledger names are resolved without a company filter; a line whose ledger is not found
        // shows the placeholder text instead of failing.
        var ledgerIds = lines.Select(l => l.LedgerId).Distinct().ToList();
        var ledgerNames = await _db.Ledgers
            .Where(l => ledgerIds.Contains(l.Id))
            .Select(l => new { l.Id, l.Name })
            .ToDictionaryAsync(l => l.Id, l => l.Name, cancellationToken);

        var lineDtos = lines.Select(l => new VoucherLineDto(
            l.Id,
            l.LedgerId,
            ledgerNames.GetValueOrDefault(l.LedgerId, "(unknown ledger)"),
            l.Side,
            l.Amount,
            l.Narration,
            l.CostCentreId,
            [.. (allocationsByLine.GetValueOrDefault(l.Id) ?? []).Select(b => new BillAllocationDto(
                b.Id,
                b.RefType,
                b.BillReference,
                b.Amount,
                b.DueDate,
                b.IsSettled))])).ToList();

        // Totals are summed from the stored line amounts, which are already rounded to two
        // decimals when the voucher was created here.
        var debitTotal = lineDtos.Where(l => l.Side == BalanceType.Debit).Sum(l => l.Amount);
        var creditTotal = lineDtos.Where(l => l.Side == BalanceType.Credit).Sum(l => l.Amount);

        // Category is always queried, even when the type name was supplied by the caller.
        var voucherCategory = await _db.VoucherTypes
            .Where(vt => vt.Id == voucher.VoucherTypeId)
            .Select(vt => vt.Category)
            .FirstAsync(cancellationToken);

        // Item lines use the same in-memory-or-query choice as ledger lines, so an empty in-memory
        // list leads to a database read.
        var itemLines = voucher.ItemLines.Count > 0
            ? voucher.ItemLines
            : await _db.VoucherItemLines.Where(l => l.VoucherId == voucher.Id).ToListAsync(cancellationToken);
        var stockItemIds = itemLines.Select(l => l.StockItemId).Distinct().ToList();
        var stockItems = await _db.StockItems
            .Include(s => s.Unit)
            .Where(s => stockItemIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, cancellationToken);

        var itemLineDtos = itemLines.Select(l =>
        {
            // A missing stock item leaves item null, giving the placeholder name and null unit,
            // HSN and GST rate.
            stockItems.TryGetValue(l.StockItemId, out var item);
            return new VoucherItemLineDto(
                l.Id,
                l.StockItemId,
                item?.Name ?? "(unknown item)",
                item?.Unit?.Symbol,
                l.Quantity,
                l.Rate,
                l.Amount,
                l.Narration,
                item?.HsnCode,
                item?.GstRatePercent,
                l.IsInward);
        }).ToList();

        // This party-ledger name is returned separately from voucher.BuyerName, which holds
        // whatever buyer name was stored on the voucher.
        var buyerName = voucher.PartyLedgerId is null ? null
            : await _db.Ledgers.Where(l => l.Id == voucher.PartyLedgerId.Value).Select(l => (string?)l.Name).FirstOrDefaultAsync(cancellationToken);

        // The positional order must match the VoucherDto constructor; the runs of nulls fill
        // fields this handler does not populate.
        return new VoucherDto(
            voucher.Id, voucher.CompanyId, voucher.VoucherTypeId, voucherTypeName, voucherCategory,
            voucher.VoucherNumber, voucher.VoucherDate, voucher.Narration, voucher.ReferenceNumber,
            voucher.Status, debitTotal, creditTotal, lineDtos, itemLineDtos,
            voucher.Irn, voucher.IrnAckNo, voucher.IrnAckDate, voucher.IrnQrCode,
            voucher.BuyerName, voucher.BuyerAddress, voucher.BuyerState, voucher.BuyerGstin,
            voucher.ShipToSameAsBuyer, voucher.ConsigneeName, voucher.ConsigneeAddress, voucher.ConsigneeState, voucher.ConsigneeGstin,
            voucher.BuyerPincode, voucher.BuyerPhoneNumber, voucher.ConsigneePincode, voucher.ConsigneePhoneNumber,
            voucher.DispatchFromAddress, voucher.DispatchFromPincode, voucher.TransportMode, voucher.VehicleNumber, voucher.VehicleType,
            voucher.TransporterId, voucher.TransporterName, voucher.TransportDocNo, voucher.TransportDocDate, voucher.DistanceKm,
            voucher.ApplicableDate, voucher.IsRegularized, voucher.RegularizedIntoVoucherId, voucher.PartyLedgerId, buyerName,
            null, null, null, null, null, null,
            null, null, null, null, null, null,
            voucher.DispatchFromState, voucher.CashierShiftId, voucher.CashierName,
            null, null, null, null);
    }
}
