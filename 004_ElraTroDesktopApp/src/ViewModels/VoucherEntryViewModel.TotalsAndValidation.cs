using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Core.Tax;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>Multi-line Voucher Entry — Debit/Credit control with live balance totals.</summary>
public partial class VoucherEntryViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ISpotAlterHost
{
    /// <summary>The item-invoice totals in order - subtotal, tax, charges, carried lines,
    /// rounding, TDS/TCS - so the bill line, the charge rows and the summary all agree.</summary>
    private void ComputeInvoiceTotals()
    {
        decimal itemsTotal = ItemLines.Sum(i => i.Amount);
        // Split tax groups that all carry a rate apply their blended rate to the subtotal;
        // otherwise a single non-CGST/SGST tax ledger's rate, else each line's own rate.
        decimal? blendRate = _splitTax.Count > 1 && _splitTax.All(t => t.Ledger.GstRatePercent is > 0)
            ? _splitTax.Sum(t => t.Ledger.GstRatePercent!.Value) : null;
        decimal tax = blendRate.HasValue
            ? itemsTotal * blendRate.Value / 100m
            : (_splitTax.Count <= 1 && _taxLedger?.GstRatePercent is > 0 && !IsCentralGst(_taxLedger) && !IsStateGst(_taxLedger)
                ? itemsTotal * _taxLedger.GstRatePercent!.Value / 100m
                : ItemLines.Sum(i => i.Amount * i.GstRatePercent / 100m));
        // Tax is rounded once to paise before it feeds gross, so TaxTotal and the tax ledger lines
        // match to the paise.
        tax = Math.Round(tax, 2, MidpointRounding.AwayFromZero);
        // Charge rows with no ledger are left out here, just as they are never posted as lines, so
        // the bill never counts an amount with no leg.
        decimal charges = Math.Round(Charges.Where(c => c.LedgerId != Guid.Empty).Sum(c => c.Amount), 2, MidpointRounding.AwayFromZero);
        // Carried lines on the non-party side add to the bill, and those on the party side reduce
        // it.
        decimal carried = Math.Round(_carryLines.Sum(c => c.Side == Opposite(PartySide) ? c.Amount : -c.Amount), 2, MidpointRounding.AwayFromZero);
        decimal gross = Math.Round(itemsTotal + tax + charges + carried, 2, MidpointRounding.AwayFromZero);
        // The bill rounds to a whole rupee; the gap goes to RoundOffAmount. For example, a gross
        // of 1,180.50 gives a bill of 1,181 and a round-off of +0.50.
        var bill = Math.Round(gross, 0, MidpointRounding.AwayFromZero);
        // TDS on a purchase bill + TCS on a sales bill: the party settles the bill net of TDS
        // (they pocket it and remit to the Government) and grosses up TCS (their customer pays it).
        var category = SelectedVoucherType?.Category;
        var party = SelectedPartyLedger;
        decimal tds = 0m, tcs = 0m;
        if (category == VoucherCategory.Purchase && party is { IsTdsDeductable: true })
            tds = Math.Round(itemsTotal * (party.TdsRatePercent ?? 0), 0, MidpointRounding.AwayFromZero) / 100m;   // withholding, in paise
        if (category == VoucherCategory.Sales && party is { IsTcsCollectable: true })
            tcs = Math.Round(bill * (party.TcsRatePercent ?? 0), 0, MidpointRounding.AwayFromZero) / 100m;
        ItemsSubtotal = itemsTotal;
        TotalQuantity = ItemLines.Where(i => i.StockItem != null).Sum(i => i.Quantity);
        ItemCount = ItemLines.Count(i => i.StockItem != null);
        TaxTotal = tax;
        ChargesTotal = charges;
        GrandTotal = bill;
        TdsAmount = tds;
        TcsAmount = tcs;
        // The party is posted net: bill minus TDS plus TCS. The TDS and TCS legs themselves are
        // added only in the totals through ExtraInvoiceLines.
        NetPartyAmount = Math.Round(bill - tds + tcs, 2, MidpointRounding.AwayFromZero);
        TdsLabel = tds > 0 ? "TDS Deducted" + (string.IsNullOrWhiteSpace(party?.TdsSection) ? "" : $" ({party!.TdsSection})") : null;
        TcsLabel = tcs > 0 ? "TCS Collected" + (string.IsNullOrWhiteSpace(party?.TcsSection) ? "" : $" ({party!.TcsSection})") : null;
        // Positive when the bill was rounded up, negative when rounded down. ExtraInvoiceLines
        // picks the side from this sign.
        RoundOffAmount = Math.Round(bill - gross, 2, MidpointRounding.AwayFromZero);
        TaxHint = tax > 0 && _taxLedger == null && IsItemInvoiceMode && !IsInventoryOnlyMode
            ? $"GST of ₹{tax:N2} is included in the {ItemLedgerLabel} line - pick a Tax Ledger to post it separately."
            : null;
    }

    /// <summary>Warn when a voucher's accounting posting has nowhere to go — e.g. a Sales voucher
    /// with no Sales-account ledger — so the save path can be made to just work.</summary>
    public void RefreshSetupWarning()
    {
        // The warning is cleared rather than computed until the masters have loaded, so an empty
        // list on start-up does not raise false alarms.
        if (!IsAccountedInvoice || SelectedVoucherType == null || !_mastersReady) { SetupWarning = null; return; }
        // While the item ledger or the GST ledgers are incomplete, try filling the invoice defaults again.
        if (!IsEditMode && (ItemLedgerChoices.Count == 0
            || GstLedgerRules.Incomplete(TaxLedgerChoices.Select(l => l.Name))))
            _ = EnsureInvoiceDefaultsAsync();
        bool purchase = SelectedVoucherType.Category is VoucherCategory.Purchase or VoucherCategory.DebitNote;
        var issues = new List<string>();
        if (ItemLedgerChoices.Count == 0)
            issues.Add(purchase
                ? "No Purchase account ledger: create one under the group 'Purchase Accounts' (Masters → Ledgers)."
                : "No Sales account ledger: create one under the group 'Sales Accounts' (Masters → Ledgers).");
        if (PartyChoices.Count == 0)
            issues.Add(purchase ? "No supplier or cash ledger to bill to." : "No customer or cash ledger to bill to.");
        if (_stockReady && StockItems.Count == 0)
            issues.Add("No stock items yet: create them, or import the masters HQ sent in Connect Sync Center.");
        // Say when GST ledgers are missing while stock items carry a GST rate.
        if (TaxLedgerChoices.Count == 0 && StockItems.Any(i => i.GstRatePercent is > 0))
            issues.Add("No GST ledger (CGST, SGST, IGST under 'Duties & Taxes'): GST will be added to the "
                       + (purchase ? "purchase" : "sales") + " account instead of being posted separately.");
        // Local GST needs both halves: CGST without SGST (or the reverse) can't split the tax.
        else if (TaxLedgerChoices.Any(IsCentralGst) != TaxLedgerChoices.Any(IsStateGst))
            issues.Add("Only one of CGST / SGST exists under 'Duties & Taxes': create the other so"
                       + " local GST is split half and half.");
        // Each issue is shown on its own line.
        SetupWarning = issues.Count == 0 ? null : string.Join("\n", issues);
    }

    /// <summary>Rebuild the tax/charge legs from the item lines, the party/ledger pickers, the
    /// optional GST ledger and the extra charges — the single source of truth whenever any of
    /// them changes. In Edit mode, without a party or item ledger, the loaded lines are left untouched.</summary>
    public void SyncItemLinesToLedgerLines()
    {
        // This lets bulk changes to pickers and lines happen without a rebuild on each step.
        if (_suspendSync) return;
        if (!IsItemInvoiceMode || IsInventoryOnlyMode) return;
        ComputeInvoiceTotals();
        var partyLedger = SelectedPartyLedger;
        var itemLedger = _itemLedger;
        if (partyLedger == null || itemLedger == null || ItemLines.Count == 0)
        {
            // In Edit mode the loaded lines are kept even when no party or item ledger is picked
            // yet; a new voucher is simply emptied.
            if (!IsEditMode) { Lines.Clear(); RecalculateTotals(); }
            return;
        }
        // Once set, RecalculateTotals adds the round-off, TDS and TCS legs, which are not stored
        // in Lines.
        _invoiceRebuilt = true;
        var partySide = PartySide;
        var otherSide = Opposite(partySide);
        // When a tax ledger is picked the item subtotal and the tax post as separate lines;
        // otherwise the tax folds into the item line.
        bool taxLine = _taxLedger != null && TaxTotal > 0;
        // Without a separate tax line the item leg carries the tax as well, so both sides still
        // agree before the extra legs are added.
        decimal itemSide = taxLine ? ItemsSubtotal : ItemsSubtotal + TaxTotal;

        Lines.Clear();
        var partyLine = new VoucherLineModel { LedgerId = partyLedger.Id, LedgerName = partyLedger.Name, Side = partySide, Amount = NetPartyAmount };
        // A bill reference is allocated only for a positive net amount, using the trimmed
        // reference.
        if (!string.IsNullOrWhiteSpace(BillReference) && NetPartyAmount > 0)
            partyLine.BillAllocations.Add(new BillAllocationModel
            {
                RefType = BillRefType.NewReference,
                BillReference = BillReference.Trim(),
                Amount = NetPartyAmount,
                DueDate = DueDate.HasValue ? DateOnly.FromDateTime(DueDate.Value.Date) : null,
            });
        Lines.Add(partyLine);
        Lines.Add(new VoucherLineModel { LedgerId = itemLedger.Id, LedgerName = itemLedger.Name, Side = otherSide, Amount = itemSide });
        if (taxLine && _splitTax.Count > 1)
        {
            // A split tax apportions across the groups - the last absorbs the rounding
            // penny, so the bill still nets to nil.
            decimal taken = 0m;
            for (int g = 0; g < _splitTax.Count; g++)
            {
                var (gLedger, ratio) = _splitTax[g];
                // Every group except the last is rounded on its own, and the last takes whatever
                // remains so the parts sum exactly to TaxTotal. For example, 180.01 at 0.5 and 0.5
                // gives 90.01 (90.005 rounded away from zero), and the last gets 90.00.
                decimal amount = g == _splitTax.Count - 1 ? TaxTotal - taken : Math.Round(TaxTotal * ratio, 2, MidpointRounding.AwayFromZero);
                taken += amount;
                Lines.Add(new VoucherLineModel { LedgerId = gLedger.Id, LedgerName = gLedger.Name, Side = otherSide, Amount = amount, Narration = "Tax" });
            }
        }
        else if (taxLine)
            Lines.Add(new VoucherLineModel { LedgerId = _taxLedger!.Id, LedgerName = _taxLedger.Name, Side = otherSide, Amount = TaxTotal, Narration = "Tax" });
        // Carried-over lines ride along untouched.
        foreach (var c in _carryLines)
            Lines.Add(new VoucherLineModel
            {
                LedgerId = c.LedgerId,
                LedgerName = c.LedgerName,
                Side = c.Side,
                Amount = c.Amount,
                Narration = c.Narration,
                CostCentreId = c.CostCentreId,
            });
        // Extra charges — each a ledger line on the non-party side, so they roll into the bill total.
        foreach (var charge in Charges.Where(c => c.LedgerId != Guid.Empty && c.Amount > 0))
            Lines.Add(new VoucherLineModel { LedgerId = charge.LedgerId, LedgerName = charge.Ledger?.Name ?? string.Empty, Side = otherSide, Amount = charge.Amount, Narration = charge.Narration });
        RecalculateTotals();
    }

    /// <summary>Extra invoice legs beyond the lines built from the items, as (side, amount) - rounding,
    /// the Less: TDS leg for TDS purchases and the TCS leg for TCS sales.</summary>
    private IEnumerable<(BalanceType Side, decimal Amount)> ExtraInvoiceLines()
    {
        // Anything below half a paisa is treated as no round-off, so no zero-value leg is added.
        if (Math.Abs(RoundOffAmount) >= 0.005m)
            yield return (RoundOffAmount > 0 ? Opposite(PartySide) : PartySide, Math.Abs(RoundOffAmount));
        if (TdsAmount > 0)                                  // TDS withheld against a purchase bill: a Less: TDS adjustment
            yield return (PartySide, TdsAmount);
        if (TcsAmount > 0)                                  // TCS against a sales bill: a party Add: TCS, gross-up only (tax stays on the pure sale)
            yield return (Opposite(PartySide), TcsAmount);
    }

    [RelayCommand]
    public void RecalculateTotals()
    {
        if (IsSingleAccountMode)
        {
            var sa = Lines.Sum(l => l.Amount);
            SingleAccountTotal = sa;
            TotalDebit = sa;
            TotalCredit = sa;
            Difference = 0m;
            // Single-account mode is balanced by construction, but it still needs a positive total
            // and a chosen account.
            IsBalanced = sa > 0 && _accountLedger != null;
            return;
        }
        decimal debit = 0, credit = 0;
        foreach (var line in Lines)
            if (line.Side == BalanceType.Debit) debit += line.Amount; else credit += line.Amount;
        // The extra legs count only after an invoice rebuild and while lines exist; an empty or
        // manual voucher never gains phantom round-off or TDS amounts.
        if (_invoiceRebuilt && IsItemInvoiceMode && !IsInventoryOnlyMode && Lines.Count > 0)
            foreach (var (side, amount) in ExtraInvoiceLines())
                if (side == BalanceType.Debit) debit += amount; else credit += amount;
        TotalDebit = debit;
        TotalCredit = credit;
        Difference = Math.Abs(debit - credit);
        // A pure inventory document (Material Consumption/Produced) posts no money legs, so
        // it can't be "out of balance" - its content is the stock board instead.
        if (IsInventoryOnlyMode && Lines.Count == 0 && ItemLines.Count > 0) { IsBalanced = true; return; }
        // An all-zero voucher is not balanced, even though its difference is 0.
        IsBalanced = Difference == 0 && (debit > 0 || credit > 0);
    }

    /// <summary>Runs before saving so the operator is told exactly what's missing, instead of seeing a
    /// cryptic server error. Empty list = nothing to complain about.</summary>
    public List<string> ValidateMandatoryFields()
    {
        var messages = new List<string>();
        var type = SelectedVoucherType;
        if (type == null) { messages.Add("Please select a voucher type."); return messages; }
        if (!IsEditMode && IsManualNumbering && string.IsNullOrWhiteSpace(VoucherNumber))
            messages.Add("Voucher number is mandatory - '" + type.Name + "' uses manual numbering.");
        if (type.IsNarrationMandatory && string.IsNullOrWhiteSpace(Narration))
            messages.Add("Narration is mandatory for '" + type.Name + "' vouchers.");
        // A Reversing Journal posts as a new voucher dated the applicable date, so that date is
        // load-bearing - it must be set and after the voucher date.
        if (IsReversingJournal && !(ApplicableDate.HasValue && ApplicableDate.Value.Date > VoucherDate.Date))
            messages.Add("A Reversing Journal needs an Applicable Date after the voucher date.");
        if (IsManufacturingMode)
        {
            var manufactureProblem = ValidateManufacturing();
            if (manufactureProblem != null) messages.Add(manufactureProblem);
            // Manufacturing returns early; the party, line and amount checks below do not apply to
            // it.
            return messages;
        }
        if (IsSingleAccountMode)
        {
            if (_accountLedger == null)
            {
                // For other categories the label is the text before the first '('; for example,
                // "Deposit (Bank)" becomes "Deposit".
                var accountLabel = type.Category switch { VoucherCategory.Payment => "Payment Account (Cash/Bank paid from)", VoucherCategory.Receipt => "Receipt Account (Cash/Bank received into)", VoucherCategory.Contra => "From Account (Cash/Bank transferred from)", _ => AccountLabel.Split('(')[0].Trim() + " (Cash/Bank)" };
                messages.Add(accountLabel + " is mandatory. Please select an account.");
            }
            if (Lines.Count == 0) messages.Add("At least one particular line is mandatory.");
            else
            {
                for (int i = 0; i < Lines.Count; i++)
                {
                    var line = Lines[i];
                    if (line.LedgerId == Guid.Empty) messages.Add($"Particular line {i + 1}: Ledger is mandatory. Please select a ledger.");
                    else if (line.Amount <= 0) messages.Add($"Particular line {i + 1} ({line.LedgerName}): Amount is mandatory and must be greater than zero.");
                    // A tracked bill reference must be filled in.
                    if (line.BillRefKind != "Don't track" && string.IsNullOrWhiteSpace(line.BillReference))
                        messages.Add(line.IsAgainstRef
                            ? $"Particular line {i + 1}: tick the bill(s) this amount settles, or type the bill reference."
                            : $"Particular line {i + 1}: Bill reference is mandatory for this allocation.");
                    if (line.IsAgainstRef && line.BillsOverApplied)
                        messages.Add($"Particular line {i + 1} ({line.LedgerName}): more is applied to the bills than the line amount - lower a bill's amount or raise the line amount.");
                }
            }
            return messages;
        }
        if (IsItemInvoiceMode)
        {
            if (!IsInventoryOnlyMode)
            {
                if (SelectedPartyLedger == null)
                {
                    // Finance vouchers bill a customer; the stock purchase/sale/return ones, a supplier.
                    var partyType = type.Category switch
                    {
                        VoucherCategory.CreditNote or VoucherCategory.Receipt or VoucherCategory.Receipt
                            or VoucherCategory.Receipt or VoucherCategory.CreditNote or VoucherCategory.Sales => "Customer",
                        VoucherCategory.DebitNote or VoucherCategory.Payment or VoucherCategory.Payment
                            or VoucherCategory.Payment or VoucherCategory.DebitNote or VoucherCategory.Purchase => "Supplier",
                        _ => "Party",
                    };
                    messages.Add(partyType + " details are mandatory. Please select a " + partyType.ToLowerInvariant() + " for this " + type.Name + ".");
                }
                if (_itemLedger == null)
                    messages.Add(ItemLedgerLabel + " is mandatory. Please select an account.");
            }
            // Once a stock item is chosen, the grid's blank rows are dropped.
            if (ItemLines.Any(l => l.StockItemId != Guid.Empty))
            {
                var blankItemRows = ItemLines.Where(l => l.StockItemId == Guid.Empty).ToList();
                if (blankItemRows.Count > 0)
                {
                    // Validation itself removes the blank rows and then rebuilds the ledger lines,
                    // so the totals checked below reflect the trimmed grid.
                    foreach (var blank in blankItemRows) ItemLines.Remove(blank);
                    SyncItemLinesToLedgerLines();
                }
            }
            if (ItemLines.Count == 0) messages.Add("At least one item line is mandatory.");
            else
            {
                for (int i = 0; i < ItemLines.Count; i++)
                {
                    var line = ItemLines[i];
                    var name = string.IsNullOrWhiteSpace(line.StockItemName) ? $"Item row {i + 1}" : $"Item {i + 1} ({line.StockItemName})";
                    if (line.StockItemId == Guid.Empty) messages.Add($"Item row {i + 1}: Stock item is mandatory. Please select an item.");
                    else if (line.Quantity <= 0) messages.Add(name + ": Quantity is mandatory and must be greater than zero.");
                    else if (line.Rate < 0) messages.Add(name + ": Rate cannot be negative.");
                    else if (line.FreeQuantity < 0) messages.Add(name + ": Free quantity cannot be negative.");
                }
            }
            // A zero total is reported only when there is a real item row with a quantity, so an
            // empty grid gets just the earlier message.
            if (!IsInventoryOnlyMode && GrandTotal <= 0 && ItemLines.Any(il => il.StockItemId != Guid.Empty && il.Quantity > 0))
                messages.Add("The invoice total must be greater than zero.");
            var editPaymentProblem = EditPaymentProblem();
            if (editPaymentProblem != null) messages.Add(editPaymentProblem);
            var editReceivedProblem = EditReceivedProblem();
            if (editReceivedProblem != null) messages.Add(editReceivedProblem);
            messages.AddRange(StatutoryDetailProblems());
        }
        else if (!IsInventoryOnlyMode)
        {
            // Fewer than two lines is reported alone, without the per-line checks.
            if (Lines.Count < 2) messages.Add("A voucher requires at least two ledger lines (Debit and Credit).");
            else
                for (int i = 0; i < Lines.Count; i++)
                    if (Lines[i].LedgerId == Guid.Empty) messages.Add($"Line {i + 1}: Ledger is mandatory. Please select a ledger.");
                    else if (Lines[i].Amount <= 0) messages.Add($"Line {i + 1} ({Lines[i].LedgerName}): Amount is mandatory and must be greater than zero.");
        }
        return messages;
    }

    private static string? Clean(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>Turn a save failure into a readable message plus the names of the fields the
    /// server rejected: a validation problem's rule messages (one bulleted line apiece), else its
    /// detail or title, else the plain error message.</summary>
    internal static (string Message, HashSet<string> Fields) DescribeSaveError(Exception ex)
    {
        var message = ex is ApiException ? ErpApi.Friendly(ex) : ex.Message;
        // Field names are matched without regard to case, so "amount" and "Amount" count as one.
        var fields = new HashSet<string>(ErpApi.ErrorFields(ex), StringComparer.OrdinalIgnoreCase);
        // The server body is taken from the first '{' onward; a message without one is returned as
        // it stands.
        var brace = message.IndexOf('{');
        if (brace < 0) return (message, fields);
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(message[brace..]);
            var payload = doc.RootElement;
            // ValidationProblemDetails' errors dictionary: name each bad field (the form can
            // alert just those) and collect the rule messages for the detail.
            var parts = new List<string>();
            if (payload.TryGetProperty("errors", out var errorsEl) && errorsEl.ValueKind == System.Text.Json.JsonValueKind.Object)
                foreach (var field in errorsEl.EnumerateObject())
                {
                    // A nested key is cut to its root. For example, "Lines[0].Amount" or
                    // "Party.Name" becomes "Lines" or "Party", the names the form alerts on.
                    fields.Add(field.Name.Split('.', '[')[0]);
                    if (field.Value.ValueKind != System.Text.Json.JsonValueKind.Array) continue;
                    foreach (var rule in field.Value.EnumerateArray())
                        if (rule.ValueKind == System.Text.Json.JsonValueKind.String && rule.GetString() is { Length: > 0 } rm
                            && !parts.Contains(rm))
                            parts.Add(rm);
                }
            // Detail comes before title, and each is used only when no rule message was found.
            foreach (var key in new[] { "detail", "title" })
                if (parts.Count == 0 && payload.TryGetProperty(key, out var part)
                    && part.ValueKind == System.Text.Json.JsonValueKind.String && part.GetString() is { Length: > 0 } pm)
                    parts.Add(pm);
            if (parts.Count == 0) return (message, fields);
            // A single message is shown bare; several are shown as a bulleted list.
            return (parts.Count == 1 ? parts[0] : string.Join("\n", parts.Select(l => "• " + l)), fields);
        }
        catch (System.Text.Json.JsonException) { return (message, fields); }
    }

    [RelayCommand]
    public void CopyAsNew()  { if (EditingVoucherId != null) RequestCopy?.Invoke(EditingVoucherId.Value); }

    /// <summary>Whether at least one voucher has been saved from this window.</summary>
    public bool SavedAny { get; private set; }

    public bool IsClosing { get; set; }
}
