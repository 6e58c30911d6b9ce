/*
 * Validates the cart and tender state, then converts the tenders into balanced posting lines
 * through PosBillCalculator, wraps them with the cart items in a CreateVoucherCommand and saves it
 * through _client. After a successful save it renders and keeps the receipt bytes, runs compliance
 * for the voucher, prints, and clears the cart, customer and tenders for the next bill. Validation
 * failures return early with a status and notification, while save-time failures are caught and
 * shown the same way. IsLoading is set for the whole save and cleared in the finally block.
 */
using ElraTro.Desktop.Core.Pos;
using ElraTro.Desktop.Core.Printing;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;
namespace ElraTro.Desktop.App.ViewModels;
public partial class PosBillingViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, Controls.ISpotAlterHost
{
    public async Task CompleteBillAsync()
    {
        // IsLoading also works as a re-entry guard, so a second call made while a save is in
        // flight does nothing.
        if (IsLoading) return;
        if (CartItems.Count == 0)
        {
            const string message = "Please add at least one item before saving bill.";
            SetStatus(message, true);
            RequestNotification?.Invoke("Cart Empty", message, true);
            return;
        }
        // Tender amounts are recalculated first so that TenderError reflects the current cart and
        // payments before it is checked.
        RecalculateTender();
        if (TenderError is not null)
        {
            SetStatus(TenderError, true);
            RequestNotification?.Invoke("Payment Incomplete", TenderError, true);
            return;
        }
        // A CashGiven of zero means no tendered amount was entered and skips this check; for
        // example, 400 given against 500 cash due is rejected.
        if (CashGiven > 0 && CashGiven < TenderCash)
        {
            TenderError = $"Cash given ₹{CashGiven:N2} is less than the cash due ₹{TenderCash:N2}.";
            SetStatus(TenderError, true);
            RequestNotification?.Invoke("Payment Incomplete", TenderError, true);
            return;
        }
        if (SelectedVoucherType is null)
        {
            const string message = "No Sales or POS voucher type exists. Create one under Masters > Voucher Types.";
            SetStatus(message, true);
            RequestNotification?.Invoke("Voucher Type Required", message, true);
            return;
        }

        try
        {
            IsLoading = true;
            SetStatus("Saving bill...", false);
            var totals = CurrentTotals();
            // The round-off ledger is looked up only when the totals carry a nonzero round-off,
            // and it is cached in _roundOffLedgerId so later bills skip the call.
            if (totals.RoundOff != 0 && _roundOffLedgerId is null)
                _roundOffLedgerId = (await _client.Ledgers.EnsureRoundOffAsync(_companyId)).Id;

            // Each payment mode adds one tender only when its amount is positive, and an
            // unselected ledger falls back to Guid.Empty. The cash narration records the given
            // amount and change only when the customer overpaid.
            var tenders = new List<PosTender>();
            if (TenderCash > 0) tenders.Add(new PosTender("Cash", CashLedger?.Id ?? Guid.Empty, TenderCash,
                CashGiven > TenderCash ? $"Cash (given ₹{CashGiven:N2}, change ₹{ChangeReturn:N2})" : "Cash"));
            if (TenderCard > 0) tenders.Add(new PosTender("Card", CardLedger?.Id ?? Guid.Empty, TenderCard,
                string.IsNullOrWhiteSpace(CardReference) ? "Card" : $"Card ({CardReference.Trim()})"));
            if (TenderUpi > 0) tenders.Add(new PosTender("UPI", UpiLedger?.Id ?? Guid.Empty, TenderUpi,
                string.IsNullOrWhiteSpace(UpiReference) ? "UPI" : $"UPI (UTR {UpiReference.Trim()})"));
            if (TenderCheque > 0) tenders.Add(new PosTender("Cheque", ChequeLedger?.Id ?? Guid.Empty, TenderCheque,
                string.IsNullOrWhiteSpace(ChequeReference) ? "Cheque" : $"Cheque {ChequeReference.Trim()}"));
            // Return and exchange credits count only when they have both a positive amount and a
            // reference. They post to the reference's ledger, rounded to two places away from
            // zero, so 10.005 becomes 10.01.
            var creditSlots = new[] { PosReturn, PosExchange }.Where(s => s.Amount > 0 && s.Reference is not null).ToList();
            foreach (var slot in creditSlots)
                tenders.Add(new PosTender(slot.Label, slot.Reference!.LedgerId, decimal.Round(slot.Amount, 2, MidpointRounding.AwayFromZero),
                    $"{slot.Label} {slot.Reference.Number} used - bill @VOUCHER"));
            if (TenderCoupon > 0) tenders.Add(new PosTender("Coupon", CouponLedger?.Id ?? Guid.Empty, TenderCoupon,
                string.IsNullOrWhiteSpace(CouponCode) ? "Coupon" : $"Coupon {CouponCode.Trim()}"));
            // The timestamp is taken to the second and combined with the counter number. The same
            // value is reused for the credit narration, the bill-wise reference and the voucher
            // narration.
            var creditRef = $"POS/{CounterNumber}/{DateTime.Now:yyMMddHHmmss}";
            if (TenderCredit > 0)
            {
                // This exception is caught below, and its message is shown as is and stored in
                // TenderError.
                if (!HasParty) throw new InvalidOperationException("A credit amount needs the customer's ledger - choose the Party.");
                tenders.Add(new PosTender("Credit", PartyLedger.Id, TenderCredit, $"On credit - ref {creditRef}"));
            }
            // The split receives the totals, every collected tender, the sales ledger, the output
            // tax ledgers for the tax amount and the cached round-off ledger.
            var postingLines = PosBillCalculator.BuildPostingSplit(totals, tenders, SalesLedger?.Id ?? Guid.Empty,
                OutputTaxLedgers(totals.Tax), _roundOffLedgerId);
            // A new bill reference is attached only when the party ledger tracks bills, the line
            // belongs to that party and some amount is on credit. Its amount is the line amount.
            var partyBillWise = HasParty && _ledgerById.TryGetValue(PartyLedger.Id, out var partyLedger) && partyLedger.IsBillWiseTrackingEnabled;
            var lines = postingLines.Select(line => new VoucherLineInput(line.LedgerId, line.IsDebit ? BalanceType.Debit : BalanceType.Credit, line.Amount, line.Narration, null,
                partyBillWise && line.LedgerId == PartyLedger.Id && TenderCredit > 0
                    ? [new BillAllocationInput(BillRefType.NewReference, creditRef, line.Amount)] : null)).ToList();
            var items = CartItems.Select(l => new VoucherItemLineInput(l.StockItemId, l.BaseUnitQuantity, l.BaseRate,
                l.TaxableValue, LineNarration(l), false)).ToList();
            // A blank name or "Cash Customer" in any case counts as no customer, so the narration
            // and customer name are sent as null.
            var defaultCustomerOmitted = string.IsNullOrWhiteSpace(CustomerName) || CustomerName.Trim()
                .Equals("Cash Customer", StringComparison.OrdinalIgnoreCase);
            var creditNarration = TenderCredit > 0 ? creditRef : null;
            // Arguments are positional, so their order must match the command exactly. A fresh
            // Guid is generated on every call.
            var command = new CreateVoucherCommand(_companyId, SelectedVoucherType.Id, DateOnly.FromDateTime(DateTime.Today),
                defaultCustomerOmitted ? null : $"Customer: {CustomerName.Trim()}" +
                    (string.IsNullOrWhiteSpace(CustomerPhone) ? "" : $" ({CustomerPhone.Trim()})"),
                creditNarration, null, Guid.NewGuid(), lines, items,
                defaultCustomerOmitted ? null : CustomerName.Trim(), null, null, null, true, null, null, null, null, null,
                string.IsNullOrWhiteSpace(CustomerPhone) ? null : CustomerPhone.Trim(),
                null, null, null, null, null, null, null, null, null, null, null,
                null, null, null, HasParty ? PartyLedger.Id : null, null, _activeShift?.Id,
                string.IsNullOrWhiteSpace(CashierName) ? null : CashierName, true, null);
            var voucher = await _client.Vouchers.CreateAsync(_companyId, command);
            // Last-sold rates are recorded only after the voucher was created successfully.
            _historyRates = _historyRates.WithSales(items.Select(l => (l.StockItemId, l.Rate)));
            var receiptTenders = tenders.Select(t => (t.Mode, t.Amount)).ToList();
            // Given cash and change are printed only on overpayment and passed as zero otherwise.
            _lastReceipt = DocumentRenderer.Bytes(CartDocument(voucher.VoucherNumber, receiptTenders,
                CashGiven > TenderCash ? CashGiven : 0, CashGiven > TenderCash ? ChangeReturn : 0), ReceiptProfile());
            _lastBillId = voucher.Id;
            // If the current mode is not in the list, IndexOf returns -1, which is clamped to the
            // first mode.
            _lastAfterSaveMode = Math.Max(0, Array.IndexOf(AfterSaveModes.ToArray(), AfterSaveMode));
            IsTenderDialogOpen = false;
            var gstin = HasParty && _ledgerById.TryGetValue(PartyLedger.Id, out var ledger) ? ledger.Gstin : null;
            await Compliance.RunAsync(_companyId, voucher, gstin);
            var autoResult = PrintAfterSave(voucher.Id, voucher.VoucherNumber, _lastReceipt);
            if (!defaultCustomerOmitted && !string.IsNullOrWhiteSpace(CustomerPhone)) _ = SaveContactAsync(CustomerName.Trim(), CustomerPhone.Trim());

            // The change is captured here because the tender reset and recalculation further down
            // clear ChangeReturn before the status message is built.
            var change = ChangeReturn;
            LastBillNumber = voucher.VoucherNumber;
            HasLastBill = true;
            LastBillAmount = totals.NetPayable;
            LastBillCaption = $"{voucher.VoucherNumber} · {DateTime.Now:hh:mm tt}";
            // The running total is bumped locally at once, while the fire-and-forget refresh
            // reloads it without blocking the save.
            TodayValue += totals.NetPayable;
            _ = RefreshTodayAsync();
            IsTenderDialogOpen = false;
            CartItems.Clear();
            // The customer and party return to their defaults, matching the default-customer test
            // above.
            CustomerName = "Cash Customer";
            CustomerPhone = string.Empty;
            PartyLedger = LedgerChoice.None;
            ResetOtherTenders();
            BillDiscountPercent = 0;
            RecalculateTotals();
            _ = RefreshShiftAsync();
            SetStatus($"Bill {voucher.VoucherNumber} saved for ₹{totals.NetPayable:N2}." +
                (change > 0 ? $" Return change ₹{change:N2}." : string.Empty) + autoResult, false);
            RequestNotification?.Invoke("Bill Saved", $"Bill {voucher.VoucherNumber} saved for ₹{totals.NetPayable:N2}.", false);
        }
        catch (InvalidOperationException ex)
        {
            // Messages from InvalidOperationException are already user-facing and are shown
            // unprefixed, while other failures get the "Bill not saved:" prefix.
            SetStatus(ex.Message, true);
            TenderError = ex.Message;
            RequestNotification?.Invoke("Bill Save Error", ex.Message, true);
        }
        catch (Exception ex)
        {
            var message = $"Bill not saved: {ex.Message}";
            SetStatus(message, true);
            TenderError = ex.Message;
            RequestNotification?.Invoke("Bill Save Error", message, true);
        }
        finally { IsLoading = false; }
    }
}
