using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.Client;
using BranoRel.Application.Features.Companies;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

public partial class VoucherEntryViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ISpotAlterHost
{
    /// <summary>
    /// Shows the party's current receivable/payable position and credit terms.
    /// Display only.
    /// </summary>
    private async System.Threading.Tasks.Task LoadPartyBalanceAsync(Guid ledgerId)
    {
        try
        {
            var companyId = GetCompanyId();
            var to = DateOnly.FromDateTime(DateTime.Today);
            // The statement runs from a fixed early start date to today, so the closing balance
            // covers the party's whole history.
            var statement = await _client.Reports.GetLedgerStatementAsync(
                companyId, ledgerId, new DateOnly(2000, 1, 1), to, false);

            // The party may have changed while the statement was loading, so a late result for an
            // earlier party is dropped rather than shown against the new one.
            if (SelectedPartyLedger?.Id != ledgerId) return;

            PartyBalanceText =
                $"Current Balance: ₹{statement.ClosingBalance:N2} " +
                $"{(statement.ClosingBalanceType == BalanceType.Debit ? "Dr" : "Cr")}" +
                (SelectedPartyLedger?.CreditLimit is > 0 ? $"  ·  Credit limit ₹{SelectedPartyLedger.CreditLimit:N2}" : "") +
                (SelectedPartyLedger?.CreditPeriodDays is > 0 ? $"  ·  {SelectedPartyLedger.CreditPeriodDays} days" : "");

            // Debit positive, credit negative.
            _partyBalanceDr = statement.ClosingBalanceType == BalanceType.Debit
                ? statement.ClosingBalance
                : -statement.ClosingBalance;
            // This runs after _partyBalanceDr is set, because the warning is computed from it.
            UpdateCreditLimitWarning();
        }
        catch
        {
            // All three are cleared together so no balance or warning from a previous party
            // lingers after a failed load.
            PartyBalanceText = null;
            _partyBalanceDr = null;
            CreditLimitWarning = null;
        }
    }

    /// <summary>
    ///     A sales voucher takes the money in hand - a receipt is posted straight
    ///     after it, against that same bill.
    ///
    ///     Records what the buyer paid as a *receipt voucher* against the bill:
    ///     proper accounting, and the bill's pending drops at once.
    /// </summary>
    private async System.Threading.Tasks.Task PostBillPaymentAsync(
        VoucherDto bill,
        LedgerDto party,
        decimal cash,
        LedgerDto? cashLedger,
        System.Collections.Generic.List<VoucherLineInput> parts)
    {
        try
        {
            // A receipt type marked as default wins; otherwise the first receipt type listed is
            // used.
            var receiptType = VoucherTypes
                .Where(t => t.Category == VoucherCategory.Receipt)
                .OrderByDescending(t => t.IsDefault)
                .FirstOrDefault();
            if (receiptType == null)
            {
                // This is appended so the bill's saved message stays visible.
                StatusMessage = StatusMessage + "  No Receipt voucher type - record the payment with a Receipt voucher.";
                return;
            }

            // Cash without a cash ledger cannot be posted.
            if (cash > 0 && cashLedger == null) cash = 0;

            // The money received is the credit to the party. Every section's amount,
            // not just the first one - a multi-mode settlement must clear the
            // whole bill - and any cash the buyer handed over goes to the cash leg.
            decimal received = cash + parts.Sum(p => p.Amount);
            // Nothing was paid, so no receipt is created and the bill stays fully pending.
            if (received <= 0) return;

            // The first New reference on the bill is the one the receipt settles. If there is
            // none, the receipt is held on account under the bill's number.
            var reference =
                bill.Lines
                    .SelectMany(l => l.BillAllocations ?? System.Array.Empty<BillAllocationDto>())
                    .FirstOrDefault(b => b.RefType == BillRefType.NewReference)?.BillReference;

            // A receipt against a bill already held.
            List<BillAllocationInput>? allocations = party.IsBillWiseTrackingEnabled
                ? new List<BillAllocationInput>
                {
                    reference != null
                        ? new BillAllocationInput(BillRefType.AgainstReference, reference, received)
                        : new BillAllocationInput(BillRefType.OnAccount, bill.VoucherNumber, received),
                }
                : null;

            var partyLines = new List<VoucherLineInput>
            {
                // The buyer's receivable goes down by what came in...
                new(party.Id, BalanceType.Credit, received,
                    $"Received with bill {bill.VoucherNumber}", BillAllocations: allocations),
            };

            // ...whatever part of it was cash...
            if (cash > 0 && cashLedger != null)
            {
                partyLines.Add(new VoucherLineInput(cashLedger.Id, BalanceType.Debit, cash,
                    $"Cash - bill {bill.VoucherNumber}"));
            }

            // ...and whatever else, bank card or other, to theirs.
            partyLines.AddRange(parts);

            var companyId = GetCompanyId();

            // The receipt shares the bill's date and carries the bill's number
            // as its reference.
            var receipt = await _client.Vouchers.CreateAsync(companyId, new CreateVoucherCommand(
                companyId,
                receiptType.Id,
                bill.VoucherDate,
                $"Payment received with sales bill {bill.VoucherNumber}",
                bill.VoucherNumber,
                null,
                Guid.NewGuid(),
                partyLines,
                null,
                null,
                null,
                null,
                null,
                true,
                null, null, null, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null,
                null,
                null,
                null,
                party.Id,
                null,
                null,
                null,
                true,
                null));

            // Due is the party's line on the bill minus this receipt and, when editing, what was
            // already received. For example, 1000 - 600 - 100 = 300 due. With no party line the
            // result is null, so no due amount is printed.
            var stillDue = bill.Lines.FirstOrDefault(l => l.LedgerId == party.Id)?.Amount - received
                - (IsEditMode ? _editReceived : 0m);
            LastSavedText = $"{LastSavedText}  Receipt {receipt.VoucherNumber}: ₹{received:N2} received" +
                (stillDue > 0 ? $", ₹{stillDue:N2} due." : ".");
            StatusMessage = LastSavedText;
        }
        catch (Exception ex)
        {
            // The bill was already created before this point, so the message says it is saved and
            // only the receipt needs re-entering.
            ErrorMessage = $"Bill {bill.VoucherNumber} is saved, but the receipt could not be saved: " +
                           $"{ErpApi.Friendly(ex)}. Enter it with a Receipt voucher.";
        }
    }

    private async Task RefreshPartySlabAsync()
    {
        var slabRequest = ++_slabRequest;
        var ledger = SelectedPartyLedger;
        var slab = CustomerSlabRates.None;
        // The party's last rate for each item.
        System.Collections.Generic.IReadOnlyDictionary<Guid, BranoRel.Application.Features.Inventory.RateHistory.PartyLastRateDto> partyRates =
            new Dictionary<Guid, BranoRel.Application.Features.Inventory.RateHistory.PartyLastRateDto>();

        if (ledger != null && UsesCustomerSlab)
        {
            slab = await CustomerSlabRates.LoadAsync(_client.HttpClient, GetCompanyId(), ledger.Id, VoucherDate.Date);
        }

        if (ledger != null && UsesPartyRates)
        {
            try
            {
                var history = await _client.Inventory.GetItemRateHistoryAsync(
                    GetCompanyId(),
                    SelectedVoucherType?.Category == VoucherCategory.Purchase,
                    ledger.Id,
                    DateOnly.FromDateTime(VoucherDate.Date));
                // If the history fails to load, partyRates stays empty and rates fall back to
                // other sources.
                partyRates = history.PartyLastRates;
            }
            catch { /* the tooltip is informative - the rate pick is not */ }
        }

        if (SelectedVoucherType?.Category == VoucherCategory.Purchase)
        {
            // If the alert fails to load, it falls back to off with a zero threshold instead of
            // blocking the refresh.
            try { _purchaseRateAlert = await _client.Inventory.GetPurchaseRateAlertAsync(GetCompanyId()); }
            catch { _purchaseRateAlert = new(false, 0m); }
        }
        // Each call bumps _slabRequest, so only the newest call applies its results. Without this
        // check, a slow load for an earlier party or date could overwrite the current one.
        if (slabRequest != _slabRequest) return;

        var lines = ItemLines.Where(l => l.StockItem != null).ToList();
        // Starting rates are taken before _partySlab and _partyRates are replaced, so they reflect
        // the previous sources. Row rates are compared against these old values.
        var startingRates = lines.Select(l => StartingRate(l.StockItem!)).ToList();
        _partySlab = slab;
        _partyRates = partyRates;
        PartySlabText = slab.HasSlab ? $"{slab.SlabName} slab rates apply to this party" : null;
        if (!IsEditMode && !_suspendSync)
        {
            for (var row = 0; row < lines.Count; row++)
            {
                var rate = StartingRate(lines[row].StockItem!);
                // A row is re-rated only if it still holds the old starting rate, meaning the user
                // has not typed over it. For example, if the old start was 100 and the user
                // entered 95, the row keeps 95. If it still reads 100 and the new start is 90, it
                // becomes 90.
                if (lines[row].Rate == startingRates[row] && rate != startingRates[row]) lines[row].Rate = rate;
            }
        }
        // Hints are refreshed for every stocked row, including rows in edit mode or during a
        // suspended sync where rates are left untouched.
        foreach (var line in lines) RefreshLineHints(line);
    }
}
