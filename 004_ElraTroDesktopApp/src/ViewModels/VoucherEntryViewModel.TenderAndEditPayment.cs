using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Licensing;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Reports.Queries;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Entities;
using BranoRel.Domain.Enums;
using ElraTro.Desktop.App.Views;

namespace ElraTro.Desktop.App.ViewModels;

public partial class VoucherEntryViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ISpotAlterHost
{
    /// <summary>The reason a sale can't be saved under the company's sale restrictions — a rate at zero or below
    /// the item's cost (DP), or more on the bill than is in stock. Null when nothing is wrong or the restrictions are off.</summary>
    private async Task<string?> SaleBlockAsync()
    {
        if (!IsSalesInvoice && !IsPosInvoice || IsInventoryOnlyMode) return null;
        CompanyDto company;
        // Any failure to read settings lets the sale through rather than blocking it.
        try { company = await _client.Companies.GetByIdAsync(GetCompanyId()); }
        catch { return null; }                                      // settings unknown → no ruling (never strand on an error)
        if (!company.RestrictSaleBelowDpPrice && !company.RestrictSaleOnInsufficientStock) return null;

        var lines = ItemLines.Where(l => l.StockItemId != Guid.Empty && l.Quantity > 0).ToList();
        var warnings = new List<string>();

        // Selling at zero, or below the item's cost.
        if (company.RestrictSaleBelowDpPrice)
            foreach (var l in lines)
            {
                // Zero is checked against Rate, but the cost comparison uses BaseRate, so the cost
                // test looks at the base-unit rate, not the entered rate.
                if (l.Rate <= 0)
                    warnings.Add($"\"{l.StockItemName}\": the sale rate is ₹0.00.");
                else if (l.DpPrice > 0 && l.BaseRate < l.DpPrice)
                    warnings.Add($"\"{l.StockItemName}\": ₹{l.BaseRate:N2} is below its cost ₹{l.DpPrice:N2}.");
            }

        // More of an item on the bill than is in stock — an edited bill's own original quantity counts back in.
        if (company.RestrictSaleOnInsufficientStock)
            foreach (var grp in lines.GroupBy(l => l.StockItemId))
            {
                // Uses the line's own stock item and falls back to the loaded list; an item found
                // in neither is not checked rather than blocked.
                var item = grp.First().StockItem
                           ?? StockItems.FirstOrDefault(s => s.Id == grp.Key);
                if (item is null) continue;
                // On an edit, the bill's own original quantity was already taken out of stock, so
                // it is added back; otherwise re-saving an unchanged bill would look short. With 3
                // in stock and 5 originally on the bill, up to 8 may be billed.
                var hasStock = item.CurrentStockQty + (IsEditMode ? _editOriginalQty.GetValueOrDefault(grp.Key) : 0);
                // Lines are grouped by item, so the same item on several lines is checked as one
                // total against stock.
                var asked = grp.Sum(l => l.BaseUnitQuantity);
                if (asked > hasStock)
                    warnings.Add($"\"{item.Name}\": {asked:0.###} on the bill, only {Math.Max(0, hasStock):0.###} {item.UnitSymbol} in stock.");
            }

        // At most eight reasons are listed, with a count of the rest, so the message stays
        // readable.
        return warnings.Count == 0 ? null : string.Join("\n", warnings.Take(8))
               + (warnings.Count > 8 ? $"\n… and {warnings.Count - 8} more." : string.Empty)
               + "\n\nPut the rate / quantity right, or change Company Settings › Sales Configuration.";
    }

    /// <summary>True when an edited bill still has something due after what was already received — F7 then takes payment.</summary>
    public bool CanReceiveInEdit =>
        IsEditMode && IsSalesTender && _editReceivedKnown && NetPartyAmount - _editReceived > 0.005m;

    /// <summary>An edited bill can't be brought below what was already received against it.</summary>
    private string? EditReceivedProblem()
    {
        if (!IsEditMode || !IsSalesTender || !_editReceivedKnown) return null;
        // Half-paisa tolerance, so a bill equal to the received amount after rounding still
        // passes.
        if (NetPartyAmount >= _editReceived - 0.005m) return null;
        return $"₹{_editReceived:N2} of this bill was already received by receipts - the bill (₹{NetPartyAmount:N2}) cannot be less. Change the receipt first.";
    }

    /// <summary>Edit-mode note on what was already received against this bill and what is still due.</summary>
    public string? EditReceivedNote
    {
        get
        {
            if (!IsEditMode || !IsSalesTender || !_editReceivedKnown) return null;
            return _editReceived > 0
                ? $"₹{_editReceived:N2} of this bill was received by receipts · ₹{Math.Max(0, NetPartyAmount - _editReceived):N2} due{(CanReceiveInEdit ? "  (F7 receives payment)" : "")}"
                : $"Nothing received against this bill yet · ₹{NetPartyAmount:N2} due  (F7 receives payment)";
        }
    }

    /// <summary>The amount still to take in the tender — the whole bill for a new sale, what is not yet received
    /// for an edited bill.</summary>
    private decimal TenderBillTarget =>
        IsEditMode && IsSalesTender ? Math.Max(0, NetPartyAmount - _editReceived) : NetPartyAmount;

    /// <summary>Loads how much of an edited bill was already received (<see cref="_editReceived"/>) — from the
    /// party's pending bill for the bill's own reference, or the party line's amount when no pending bill matches.</summary>
    private async Task LoadEditReceivedAsync(Guid companyId, VoucherDto v)
    {
        // Reset first so a failed or early return never leaves the previous bill's figures in
        // place.
        _editReceived = 0;
        _editReceivedKnown = false;
        try
        {
            // The party line: the header's party, or the first line on the party's side.
            Guid partyId;
            if (v.PartyLedgerId is Guid pid) partyId = pid;
            else
            {
                var byParty = v.Lines.FirstOrDefault(l => l.Side == PartySide);
                if (byParty is null) return;
                partyId = byParty.LedgerId;
            }

            var partyLine = v.Lines.FirstOrDefault(l => l.LedgerId == partyId && l.Side == PartySide);
            if (partyLine is null) return;
            // Only the NewRef allocation names this bill's own reference. Without one, the
            // received amount stays unknown and the edit checks are off.
            var billRef = partyLine.BillAllocations?.FirstOrDefault(b => b.RefType == BillRefType.NewReference)?.BillReference;
            if (billRef is null) return;
            var pending = (await _client.Ledgers.GetPendingBillsAsync(companyId, partyId))
                .FirstOrDefault(p => string.Equals(p.BillReference, billRef, StringComparison.OrdinalIgnoreCase));
            // With no pending bill matching the reference, the whole party amount counts as
            // received, so an edit can't bring the bill below it. With a match, received is
            // original minus pending, e.g. 1000 - 300 = 700, clamped at zero.
            _editReceived = pending is null
                ? partyLine.Amount
                : Math.Max(0m, pending.OriginalAmount - pending.PendingAmount);
            _editReceivedKnown = true;
        }
        catch { _editReceivedKnown = false; }                // the failure route: no check is possible — fail open
        finally
        {
            // Raised in finally so the note and F7 state refresh on every route, including early
            // returns and failure.
            OnPropertyChanged(nameof(CanReceiveInEdit));
            OnPropertyChanged(nameof(EditReceivedNote));
        }
    }

    /// <summary>Clears the payment parts loaded from an edited bill and the tender's non-cash modes.</summary>
    private void ResetEditPayment()
    {
        _editPaymentLoaded = false;
        _editFixedParts.Clear();
        TenderCard = TenderUpi = TenderCheque = TenderCoupon = 0;
        TenderChequeNo = TenderCouponCode = string.Empty;
    }

    /// <summary>Claims a loaded line of a counter bill as part of its payment: card, UPI, cheque and coupon lines
    /// (by their narration) go back into the tender fields; sales return, exchange and cash/bank lines are kept
    /// as fixed parts. Returns true when the line belongs to the payment.</summary>
    private bool TakeEditPaymentLine(VoucherLineDto line, LedgerDto? led)
    {
        if (!IsCounterTender || line.Side != PartySide) return false;
        var note = (line.Narration ?? string.Empty).Trim();
        // Cash / bank on the party's side is a payment part whatever its description says.
        var leadsToAccount = led is not null && InGroup(led, "Cash-in-Hand", "Bank Accounts");
        // A line on the party's side is only part of the payment if its narration starts with a
        // mode prefix written by TenderParts, or if it posts to cash or bank. Other party-side
        // lines stay ordinary lines.
        if (!(note.StartsWith("Card", StringComparison.OrdinalIgnoreCase)
              || note.StartsWith("UPI", StringComparison.OrdinalIgnoreCase)
              || note.StartsWith("Cheque", StringComparison.OrdinalIgnoreCase)
              || note.StartsWith("Coupon", StringComparison.OrdinalIgnoreCase)
              || note.StartsWith("Sales return", StringComparison.OrdinalIgnoreCase)
              || note.StartsWith("Exchange", StringComparison.OrdinalIgnoreCase)
              || leadsToAccount))
            return false;
        // On a new bill the line is recognised but not loaded into the tender.
        if (!IsEditMode) return true;

        // These branches must match the narration prefixes written in TenderParts, or edited
        // payments won't round-trip into the tender fields.
        if (note.StartsWith("Card", StringComparison.OrdinalIgnoreCase))
        {
            TenderCard += line.Amount;
            if (led is not null) TenderCardLedger = led;
        }
        else if (note.StartsWith("UPI", StringComparison.OrdinalIgnoreCase))
        {
            TenderUpi += line.Amount;
            if (led is not null) TenderUpiLedger = led;
        }
        else if (note.StartsWith("Cheque", StringComparison.OrdinalIgnoreCase))
        {
            TenderCheque += line.Amount;
            if (led is not null) TenderChequeLedger = led;
            // Skips the six characters of "Cheque" and keeps the text before the first " - ", so
            // "Cheque 123456 - Bill 42" gives "123456"; a bare "Cheque - Bill 42" leaves the
            // number unchanged.
            var chequeNo = note.Length > 6 ? note[6..].Split(" - ", 2)[0].Trim() : string.Empty;
            if (chequeNo.Length > 0) TenderChequeNo = chequeNo;
        }
        else if (note.StartsWith("Coupon", StringComparison.OrdinalIgnoreCase))
        {
            TenderCoupon += line.Amount;
            if (led is not null) TenderCouponLedger = led;
            // "Coupon" is also six characters long, so the code is cut out the same way as the
            // cheque number.
            var code = note.Length > 6 ? note[6..].Split(" - ", 2)[0].Trim() : string.Empty;
            if (code.Length > 0) TenderCouponCode = code;
        }
        else if (note.StartsWith("Sales return", StringComparison.OrdinalIgnoreCase)
                 || note.StartsWith("Exchange", StringComparison.OrdinalIgnoreCase)
                 || leadsToAccount)
            _editFixedParts.Add(line);
        else
            return false;
        _editPaymentLoaded = true;
        return true;
    }

    /// <summary>The voucher number (e.g. "42"), trimmed — null when there is none.</summary>
    private string? EditingVoucherNumberText() =>
        !string.IsNullOrWhiteSpace(VoucherNumber) ? VoucherNumber.Trim() : null;

    /// <summary>The edited voucher's fixed payment parts, restated as lines on the given side.</summary>
    private List<VoucherLineInput> EditFixedParts(BalanceType side) =>
        _editFixedParts.Select(l => new VoucherLineInput(l.LedgerId, side, l.Amount, l.Narration, l.CostCentreId, null)).ToList();

    /// <summary>An edited counter bill can't be brought below what its non-cash and fixed payment parts already cover.</summary>
    private string? EditPaymentProblem()
    {
        if (!IsEditMode || !_editPaymentLoaded || !IsCounterTender) return null;
        // Cash is left out. Only non-cash and fixed parts can't be adjusted silently when the bill
        // shrinks.
        var paid = TenderNonCash + _editFixedParts.Sum(l => l.Amount);
        // A 0.005 tolerance absorbs paise rounding, so a difference under half a paisa does not
        // block the save.
        if (paid <= NetPartyAmount + 0.005m) return null;
        return $"The bill (₹{NetPartyAmount:N2}) is now less than what was paid by card / UPI / other modes (₹{paid:N2}) - press F4 Payment and change the payment.";
    }

    /// <summary>True when Save is offered directly (no tender step in between).</summary>
    public bool ShowSaveKey => !IsTenderAvailable && !IsTenderBillInEdit;

    private void RaiseTenderMode()
    {
        // Every property that depends on the tender mode or edit state is raised together so
        // bindings don't show a mixed state.
        foreach (var name in new[]
                 {
                     nameof(IsSalesTender), nameof(IsCounterTender), nameof(IsTenderAvailable), nameof(TenderButtonText),
                     nameof(IsTenderBillInEdit), nameof(ShowSaveKey), nameof(TenderTitle), nameof(TenderCashCaption),
                     nameof(TenderSaveText), nameof(CanReceiveInEdit), nameof(EditReceivedNote)
                 })
            OnPropertyChanged(name);
    }

    public string TenderTitle =>
        !IsSalesTender ? "Tender - take payment"
        : !IsEditMode ? "Payment received with this bill"
        : "Receive payment against this bill";

    public string TenderCashCaption => IsSalesTender ? "Cash received" : "Cash given";

    public string TenderSaveText =>
        !IsSalesTender ? "✓ Save bill (F4 / Enter)"
        : !IsEditMode ? "✓ Save bill + receipt (F4 / Enter)"
        : "✓ Save changes + receipt (Enter)";

    public IEnumerable<LedgerDto> TenderCouponChoices =>
        Ledgers.Where(l => InGroup(l, "Indirect Expenses", "Direct Expenses"));

    public IEnumerable<LedgerDto> TenderBankChoices =>
        CashBankLedgers.Where(l => InGroup(l, "Bank Accounts", "Cash-in-Hand"));

    /// <summary>Everything tendered other than cash.</summary>
    private decimal TenderNonCash =>
        Math.Max(0, TenderCard) + Math.Max(0, TenderUpi) + Math.Max(0, TenderCheque) + Math.Max(0, TenderCoupon)
        + Math.Max(0, TenderReturn.Amount) + Math.Max(0, TenderExchange.Amount);

    /// <summary>A tendered mode that has an amount but no ledger to post to.</summary>
    private string? TenderPartProblem()
    {
        if (TenderCard > 0 && TenderCardLedger is null) return "Choose the bank ledger the card payment goes to.";
        if (TenderUpi > 0 && TenderUpiLedger is null) return "Choose the bank ledger the UPI payment goes to.";
        if (TenderCheque > 0 && TenderChequeLedger is null) return "Choose the bank ledger the cheque is deposited in.";
        if (TenderCoupon > 0 && TenderCouponLedger is null) return "Choose the discount ledger the coupon is booked to.";
        return TenderReturn.Problem() ?? TenderExchange.Problem();
    }

    private void RecalcTender()
    {
        var nonCash = TenderNonCash;
        // Non-cash parts are taken first, and cash covers the remainder. E.g. bill 1000 with card
        // 600 leaves 400 cash due; 500 given gives 100 change.
        TenderCashDue = Math.Max(0, TenderBill - nonCash);
        TenderChange = TenderCashGiven > TenderCashDue ? TenderCashGiven - TenderCashDue : 0;
        if (IsSalesTender)
        {
            // A sale's receipt: whatever isn't received stays due on the customer's account, no change is given.
            var received = nonCash + Math.Max(0, TenderCashGiven);
            TenderCashDue = Math.Max(0, TenderBill - received);
            TenderChange = 0;
            TenderError = received > TenderBill + 0.005m
                ? $"Received ₹{received:N2} is more than the bill (₹{TenderBill:N2})."
                : TenderPartProblem()
                  ?? (TenderCashGiven > 0 && TenderCashLedger is null ? "There is no Cash-in-Hand ledger for the cash received." : null);
            OnPropertyChanged(nameof(TenderBalanceText));
            return;
        }
        // In a counter tender only non-cash modes can exceed the bill. Extra cash becomes change,
        // but cash below what is due is an error.
        TenderError = nonCash > TenderBill + 0.005m
            ? $"Card, UPI, cheque, coupon, sales return and exchange (₹{nonCash:N2}) are more than the bill (₹{TenderBill:N2})."
            : TenderPartProblem()
              ?? (TenderCashGiven > 0 && TenderCashGiven < TenderCashDue
                  ? $"Cash given ₹{TenderCashGiven:N2} is less than the cash due ₹{TenderCashDue:N2}."
                  : null);
        OnPropertyChanged(nameof(TenderBalanceText));
    }

    public string TenderBalanceText =>
        !IsSalesTender ? $"Cash to collect ₹{TenderCashDue:N2}"
        : TenderCashDue > 0 ? $"₹{TenderCashDue:N2} stays due on the customer's account."
        : "Paid in full.";

    [RelayCommand]
    public Task LookupTenderReturnAsync() =>
        TenderReturn.FindAsync(_client, GetCompanyId(),
            () => Math.Max(0, TenderBill - (TenderNonCash - Math.Max(0, TenderReturn.Amount))), null);

    [RelayCommand]
    public Task LookupTenderExchangeAsync() =>
        TenderExchange.FindAsync(_client, GetCompanyId(),
            () => Math.Max(0, TenderBill - (TenderNonCash - Math.Max(0, TenderExchange.Amount))), null);

    /// <summary>The tender's non-cash parts as voucher lines on the given side, each narrated with its mode and the bill.</summary>
    private List<VoucherLineInput> TenderParts(BalanceType side, string billNote)
    {
        var parts = new List<VoucherLineInput>();
        // Amounts are rounded to paise before posting; negative inputs count as nothing.
        var card = Math.Round(Math.Max(0, TenderCard), 2, MidpointRounding.AwayFromZero);
        var upi = Math.Round(Math.Max(0, TenderUpi), 2, MidpointRounding.AwayFromZero);
        var cheque = Math.Round(Math.Max(0, TenderCheque), 2, MidpointRounding.AwayFromZero);
        var coupon = Math.Round(Math.Max(0, TenderCoupon), 2, MidpointRounding.AwayFromZero);
        // A mode with an amount but no ledger is dropped here; TenderPartProblem reports it as an
        // error before saving.
        if (card > 0 && TenderCardLedger is not null)
            parts.Add(new VoucherLineInput(TenderCardLedger.Id, side, card, "Card - " + billNote, null, null));
        if (upi > 0 && TenderUpiLedger is not null)
            parts.Add(new VoucherLineInput(TenderUpiLedger.Id, side, upi, "UPI - " + billNote, null, null));
        if (cheque > 0 && TenderChequeLedger is not null)
            parts.Add(new VoucherLineInput(TenderChequeLedger.Id, side, cheque,
                (string.IsNullOrWhiteSpace(TenderChequeNo) ? "Cheque" : "Cheque " + TenderChequeNo.Trim()) + " - " + billNote, null, null));
        if (coupon > 0 && TenderCouponLedger is not null)
            parts.Add(new VoucherLineInput(TenderCouponLedger.Id, side, coupon,
                (string.IsNullOrWhiteSpace(TenderCouponCode) ? "Coupon" : "Coupon " + TenderCouponCode.Trim()) + " - " + billNote, null, null));
        var returnLine = TenderReturn.ToLine(side, billNote);
        if (returnLine is not null) parts.Add(returnLine);
        var exchangeLine = TenderExchange.ToLine(side, billNote);
        if (exchangeLine is not null) parts.Add(exchangeLine);
        return parts;
    }

    /// <summary>The first ledger whose name contains any of the given words.</summary>
    private static LedgerDto? GuessTenderLedger(IEnumerable<LedgerDto> choices, params string[] words) =>
        choices.FirstOrDefault(l => words.Any(w => l.Name.Contains(w, StringComparison.OrdinalIgnoreCase)));

    private LedgerDto? TenderCashLedger => CashBankLedgers.FirstOrDefault(l => InGroup(l, "Cash-in-Hand"));

    [RelayCommand]
    public async Task OpenTender()
    {
        if (!TenderPrecheck()) return;
        // An edited bill still taking payment skips the entry alerts, since its entries were
        // already saved once.
        if (!CanReceiveInEdit && !await PassEntryAlertsAsync()) return;
        ShowTender();
    }

    /// <summary>Checks that the bill is ready for payment to be taken, reporting the first thing in the way.</summary>
    private bool TenderPrecheck()
    {
        if (!IsTenderAvailable && !CanReceiveInEdit) return false;
        if (IsSalesTender && SelectedPartyLedger is null)
        {
            StatusMessage = "Choose the party (customer) first - or the Cash account for a counter sale.";
            return false;
        }
        if (IsSalesTender && InGroup(SelectedPartyLedger, "Bank Accounts"))
        {
            StatusMessage = "A sale to a bank account is already paid - no payment to take.";
            return false;
        }
        // Item lines must be synced before NetPartyAmount is read, or the amount still reflects
        // the previous lines.
        SyncItemLinesToLedgerLines();
        if (NetPartyAmount <= 0)
        {
            StatusMessage = "Add items to the bill first.";
            return false;
        }
        RecalculateTotals();
        var missing = ValidateMandatoryFields();
        if (missing.Count > 0)
        {
            ShowMandatoryProblems(missing);
            return false;
        }
        ValidationWarning = null;
        FlashMessage = null;
        HighlightMissingParty = HighlightMissingItemLedger = HighlightMissingAccount = false;
        // Checked last so the bill has passed its other checks. For an edited bill this target is
        // only what is not yet received.
        if (TenderBillTarget <= 0)
        {
            StatusMessage = "This bill is already paid in full.";
            return false;
        }
        return true;
    }
}
