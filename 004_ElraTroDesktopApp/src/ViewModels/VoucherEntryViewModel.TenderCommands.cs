using Avalonia.Controls;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.Client;

using ElraTro.Desktop.Sync;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.CostCentres.Dtos;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Voucher entry screen.
/// </summary>
public partial class VoucherEntryViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ISpotAlterHost
{
    #region Tender: cash tendered / change / bank card

    /// <summary>Tender prompt - shown for real tally vouchers too, then billed in full.</summary>


    private void ShowTender()
    {

        // The two handlers are hooked once per view model. Hooking them on every open would run
        // RecalcTender once per accumulated subscription.
        if (!_tenderSlotsHooked)
        {
            TenderReturn.Changed += RecalcTender;
            TenderExchange.Changed += RecalcTender;
            _tenderSlotsHooked = true;
        }
        // Each open starts from the current target bill total, so a figure left from an earlier
        // open is not reused.
        TenderBill = TenderBillTarget;
        TenderCashGiven = 0;
        // Editing a bill, opening the tender on a fresh Modify and closing it would
        // WIPE what we just loaded - save then posted the bill with zero card /
        // cheque / coupon and flagged a perfectly squared bill as an error.
        // Keep loaded breakdown (editing a settled bill) as-is.
        if (!IsEditMode || !_editPaymentLoaded)
        {
            TenderCard = 0;
            TenderUpi = 0;
            TenderCheque = 0;
            TenderChequeNo = string.Empty;
            TenderCoupon = 0;
            TenderCouponCode = string.Empty;
        }

        TenderReturn.Reset();
        TenderExchange.Reset();
        OnPropertyChanged(nameof(TenderBankChoices));
        OnPropertyChanged(nameof(TenderCouponChoices));

        // Payment channel per method - Tally keeps the debit/credit leg on SEPARATE
        // ledgers. Card / UPI / Cheque are bank-accounts; a coupon is whatever
        // discount ledger the retailer uses (SCHEME / coupon), so it is guessed
        // from the coupon ledgers by name,
        // and the retailer can swap in another from the tender list.
        var bankLedgers = TenderBankChoices
            .Where(l => InGroup(l, "Bank Accounts")).ToList();
        // ??= keeps a ledger the cashier already picked. A name guess is tried next, then the
        // first bank ledger. The result is null only when no bank ledger exists.
        TenderCardLedger   ??= GuessTenderLedger(bankLedgers, "card", "pos", "swipe", "edc")
                              ?? bankLedgers.FirstOrDefault();
        TenderUpiLedger    ??= GuessTenderLedger(bankLedgers, "upi", "gpay", "phonepe", "paytm", "qr")
                              ?? bankLedgers.FirstOrDefault();
        TenderChequeLedger ??= GuessTenderLedger(bankLedgers, "cheque", "current", "deposit")
                              ?? bankLedgers.FirstOrDefault();
        // The coupon ledger has no fallback, so it stays null when no coupon choice matches by
        // name.
        TenderCouponLedger ??= GuessTenderLedger(TenderCouponChoices, "coupon", "discount", "promotion");
        // Walk-in sales: the received cash starts at zero.
        if (IsSalesTender)
        {
            TenderCashGiven = 0;
        }

        // Tender prompt wording is per voucher type (Payment says "paid" / "Pay").
        foreach (var n in new[] { nameof(TenderTitle), nameof(TenderCashCaption), nameof(TenderSaveText) })
            OnPropertyChanged(n);

        // This runs after all fields and ledgers are set, so change and balance are computed from
        // the final state.
        RecalcTender();
        IsTenderOpen = true;

    }

    [RelayCommand]
    public void CloseTender()
    {
        IsTenderOpen = false;
        TenderError = null;
    }

    /// <summary>Full cash: every other method back to zero.</summary>
    [RelayCommand]
    public void TenderAllCash()
    {

        ClearOtherTenders();
        TenderCard = 0;
        TenderUpi = 0;
        // With every tender at zero, the whole bill is left for cash.
        TenderCashGiven = 0;          // exactly enough stays on the bill
        RecalcTender();
    }

    [RelayCommand]
    public void TenderAllUpi()
    {

        ClearOtherTenders();
        TenderCard = 0;
        // Worked example: bill 1000, return 150, exchange 50 gives UPI 800. Negative return or
        // exchange amounts count as zero, and the result never goes below zero.
        TenderUpi = BalanceAfterCredits();
        TenderCashGiven = 0;
        RecalcTender();
    }

    [RelayCommand]
    public void TenderAllCard()
    {

        ClearOtherTenders();
        TenderUpi = 0;
        TenderCard = BalanceAfterCredits();
        TenderCashGiven = 0;
        RecalcTender();
    }

    private void ClearOtherTenders()
    {
        TenderCheque = 0;
        TenderCoupon = 0;
    }

    /// <summary>
    /// Bill total minus the credit legs - what one non-cash method should take so
    /// the voucher squares. Mirrors Recalc's fixed sum; RecalcTender recomputes the
    /// change/balance on the next input beat.
    /// </summary>
    private decimal BalanceAfterCredits() => Math.Max(0m,
        TenderBill - Math.Max(0m, TenderReturn.Amount) - Math.Max(0m, TenderExchange.Amount));

    /// <summary>
    /// Confirms the tender, saves the bill with the payment breakdown, then posts
    /// the received amount as a receipt.
    /// </summary>
    [RelayCommand]
    public async Task ConfirmTender()
    {

        // This recomputes first so the error check reflects the latest inputs, not a stale value.
        RecalcTender();
        if (TenderError is not null)
        {
            return;
        }

        // If the cashier edited Cash afterwards, re-balance silently rather
        // than handing the save an artificially large balancing CASH leg.
        if (TenderBill != TenderBillTarget)
        {
            TenderBill = TenderBillTarget;
            RecalcTender();
            if (TenderError is not null) return;
        }
        // While this flag is set, InterceptSaveForTender lets the save through instead of
        // reopening the prompt.
        _tenderReady = true;
        _saveNeedsBillDetails = false;   // a replayed save may show the item-adder error
        var before = LastSavedId;
        int updatesBefore = _updatesSaved;
        bool salesTender = IsSalesTender;
        bool wasEdit = IsEditMode;
        // The customer and cash are captured BEFORE SaveVoucherAsync: its
        // post-save path may reset them.
        var party = SelectedPartyLedger;
        // Cash is rounded half away from zero, so 10.005 becomes 10.01. Negative entries become 0.
        decimal cash = Math.Round(Math.Max(0m, TenderCashGiven), 2, MidpointRounding.AwayFromZero);
        var cashLedger = TenderCashLedger;
        // Only sales tenders build receipt parts. For other voucher types the list is empty, so no
        // receipt is posted.
        var receiptParts = salesTender
            ? TenderParts(BalanceType.Debit, "received with the bill") : new();
        try
        {
            await SaveAsync();
        }
        finally
        {
            // The finally block clears the flag even when the save throws, so the next Save press
            // is intercepted by the prompt again.
            _tenderReady = false;
        }

        // Was there a save at all during this call? A NEW bill is visible through
        // LastSavedId; an EDIT save doesn't touch LastSavedId (the cached bill is
        // reused), so edits are read off the update counter . without that,
        // re-tendering an edited bill went down the "no save" path and knowingly
        // abandoned a successfully saved edit.
        var afterId = LastSavedId;
        // A new bill shows up as a changed LastSavedId. An edit save leaves LastSavedId alone, so
        // an edit counts as saved only when the update counter moved. Without the counter check, a
        // successful edit would skip the receipt.
        bool didSave = afterId != before || (wasEdit && _updatesSaved != updatesBefore);

        if (salesTender && didSave
            && _lastSavedVoucher is { } bill)
        {
            // Only post the receipt when there IS something received: cash
            // tendered, or the other payment parts.
            if (party is not null
                && (cash + receiptParts.Sum(p => p.Amount)) > 0m)
            {
                await PostBillPaymentAsync(bill, party, cash, cashLedger, receiptParts);
                if (wasEdit && IsEditMode)
                {
                    LoadEditReceivedAsync(GetCompanyId(), bill);       // reflects the receipt just posted
                }
            }
        }

        // && binds tighter than ||, so this reads as "a new id appeared, or the update counter
        // moved". Either one closes the prompt.
        if (LastSavedId is not null && LastSavedId != before || _updatesSaved != updatesBefore)
        {
            IsTenderOpen = false;
            TenderError = null;
        }
        else if (_saveNeedsBillDetails)
        {
            IsTenderOpen = false;
            TenderError = null;
        }
        else if (!string.IsNullOrWhiteSpace(ErrorMessage))
        {
            // Any other failure keeps the prompt open and shows the save's error inside it.
            TenderError = ErrorMessage;
        }

    }

    /// <summary>
    /// Walk-in sale, Save pressed: the tender prompt owns the save. Runs the
    /// voucher's own rules (party + type validation) first so nothing opens a
    /// prompt that cannot save, then prompts. Returns true to swallow the save.
    /// </summary>
    private bool InterceptSaveForTender()
    {

        // Returning false lets the normal save run. This happens for non-POS invoices, edits, and
        // the save that ConfirmTender itself triggers.
        if (!IsPosInvoice || IsEditMode || _tenderReady) return false;
        if (TenderPrecheck())
        {
            ShowTender();
        }
        // Save is swallowed only while the prompt is actually open. A failed precheck leaves it
        // closed, so false is returned.
        return IsTenderOpen;
    }

    /// <summary>
    /// Replaces the customer line with a cash line for the bill's balance plus
    /// the card / UPI / cheque / coupon parts of the tender.
    /// </summary>

    private void ApplyTender(List<VoucherLineInput> lines)
    {

        // Cash IS the voucher (surplus takes the cash leg) and UPI / Card / Cheque are posted as
        // their own lines . so the balancing leg always rides the cash
        // ledger the sales voucher settles the customer AGAINST the MONEY
        // account. Leaving the customer line here too was a one-sided voucher that
        // double-counted the customer.
        if ((!_tenderReady && !(IsEditMode && _editPaymentLoaded)) || !IsCounterTender) return;
        // Without a selected customer there is no line to replace.
        var party = SelectedPartyLedger; if (party is null) return;
        // The customer line is matched on both ledger and PartySide. When no such line exists, the
        // voucher is left untouched.
        int customerIdx = lines.FindIndex(l => l.LedgerId == party.Id && l.Side == PartySide);
        if (customerIdx < 0) return;
        var originalLine = lines[customerIdx];
        bool editing = IsEditMode && _editPaymentLoaded;


        // In an edit the reference uses the voucher number being edited. A new bill uses the
        // "@VOUCHER" placeholder text.
        var credits = TenderParts(PartySide,
            ($"bill {(IsEditMode && EditingVoucherNumberText() is string en ? en : "@VOUCHER")}"));
        if (editing)
        {
            // Balancing leg for the FIXED cash legs (discount etc.)
            // redistributed; the customer line must balance
            // card/chq/upi/coupon PLUS the fixed remainder.
            credits.AddRange(EditFixedParts(PartySide));
        }



        // A customer ledger that is itself Cash-in-Hand takes the cash leg directly. Otherwise the
        // first Cash-in-Hand ledger is used, and the party only as a last resort.
        var cashLedger = InGroup(party, "Cash-in-Hand")
            ? party
            : CashBankLedgers.FirstOrDefault(l => InGroup(l, "Cash-in-Hand")) ?? party;
        var cashNarration = TenderCashGiven > 0m
            ? $"Cash (given ₹{TenderCashGiven:N2}, change ₹{TenderChange:N2})"
            : "Cash";

        var replacement = new List<VoucherLineInput>();

        // Worked example: a customer line of 1000 with card 600 and coupon 100 leaves a cash leg
        // of 300. When the credits exceed the line, the method returns and the lines stay exactly
        // as they were.
        var cashAmount = Math.Round(originalLine.Amount - credits.Sum(p => p.Amount),
            2, MidpointRounding.AwayFromZero);
        if (cashAmount < 0m) return;
        // A fully non-cash bill gets no zero-amount cash line. Only the credit parts replace the
        // customer line.
        if (cashAmount > 0m)
        {
            // The with-copy keeps the side and other fields of the customer line. It moves the
            // amount onto the cash ledger and drops the bill allocations, which belonged to the
            // customer.
            replacement.Add(originalLine with
            {
                LedgerId = cashLedger.Id, Amount = cashAmount,
                Narration = cashNarration, BillAllocations = null
            });
        }

        replacement.AddRange(credits);
        if (replacement.Count == 0)
        {
            return;
        }
        // Replacing at the same index keeps the order of the remaining voucher lines.
        lines.RemoveAt(customerIdx);
        lines.InsertRange(customerIdx, replacement);
    }


    #endregion



    #region Approved edit


    /// <summary>
    /// Raised to have the shell reopen a bill for editing. The shell saves (and
    /// discard-guards) what's on screen, then reopens the bill itself - this view
    /// model never reloads a bill it believes may be unsaved.
    /// </summary>
    public event Action<Guid>? RequestEdit;

    /// <summary>
    /// Blank-screen recovery: reopen the most recent bill of the CURRENT voucher
    /// type . so a stray Escape (or closing the wrong tab) never strands
    /// the operator on a blank page; one press gets the last bill back.
    /// Shell-owned (same flow as the approval reopen): it saves/discard-guards
    /// what's on screen first.
    /// </summary>
    [RelayCommand]
    public async Task OpenLastBill()
    {
        var company = GetCompanyId();

        if (company == Guid.Empty || SelectedVoucherType is null)
        {
            return;
        }

        try
        {
            var latest = await _client.Vouchers.GetLatestAsync(company, SelectedVoucherType.Id);
            if (latest is null)
            {
                StatusMessage = $"No {SelectedVoucherType.Name} saved yet.";

                return;
            }
            // The shell does the reopen after saving or discard-guarding the current screen. This
            // view model only raises the id.
            RequestEdit?.Invoke(latest.Id);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Could not open the last bill: {ex.Message}";
        }
    }

    /// <summary>
    /// Banner fed from the same server record the blank-screen recovery uses - one
    /// fetch per call, never polled. Shown only on accounted invoice types.
    /// </summary>
    public async Task RefreshLastBillSummaryAsync()
    {

        // Each call takes a new ticket. A fetch that finishes after a newer call has started is
        // discarded, so a slow reply can't overwrite the banner of a later voucher type.
        var ticket = ++_lastBillRefresh;
        var company = GetCompanyId();
        var voucherType = SelectedVoucherType;
        if (company == Guid.Empty || voucherType is null || !IsAccountedInvoice)
        {
            HasLastBillSummary = false;
            return;
        }
        try
        {
            var latest = await _client.Vouchers.GetLatestAsync(company, voucherType.Id);

            if (ticket != _lastBillRefresh)
            {
                return;     // a newer switch/save superseded this fetch
            }
            HasLastBillSummary = latest is not null;
            LastBillSummaryNumber = latest?.VoucherNumber;
            LastBillSummaryAmount = latest?.Amount ?? 0m;
        }
        catch
        {
            // Optional banner: a failed fetch just leaves it hidden . it must
            // never surface as a save error over a successful bill.
            if (ticket == _lastBillRefresh)
            {
                HasLastBillSummary = false;
            }
        }
    }

    [RelayCommand]
    public void RecallLatestHeldBill()
    {

        LoadHeldBills();
        // The first entry of HeldBills is taken as the latest. An empty list only sets a status
        // message.
        var topBill = HeldBills.FirstOrDefault();
        if (topBill is null)
        {
            StatusMessage = "No bills on hold. Use Hold (F6) to park a bill.";
            return;
        }
        ResumeHeldBill(topBill);
    }

    public InvoiceEditApprovalViewModel EditApproval
    {
        get
        {
            if (_editApproval is not null)
                return _editApproval;
            // The view model is created on first access. Its IsOpen changes are forwarded as
            // IsEditApprovalOpen, so bindings refresh.
            _editApproval = new InvoiceEditApprovalViewModel(_client);
            _editApproval.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(InvoiceEditApprovalViewModel.IsOpen))
                    OnPropertyChanged(nameof(IsEditApprovalOpen));
            };
            return _editApproval;
        }
    }
    public bool IsEditApprovalOpen => _editApproval?.IsOpen ?? false;
    public string BranchOwnerText =>
        $"This voucher came from branch {BranchOwner}. HQ can view and print it; change, cancel or delete it at the branch - HQ receives the change within a minute.";

    private async Task CheckEditApprovalAsync(Guid companyId, Guid voucherId)
    {
        // BRANCH OWNERSHIP: a bill born at a branch is read-only at HQ, so the
        // approval check is only asked for bills this company OWNS.
        bool blocked = BranchOwner is null && await EditApproval.IsRequiredAsync(companyId, voucherId);
        EditNeedsApproval = blocked;
    }

    [RelayCommand]
    public async Task GetEditApprovalAsync()
    {

        if (EditingVoucherId is not { } voucherId)
        {
            return;
        }
        bool granted = await EditApproval.RequestAsync(GetCompanyId(), voucherId);
        if (granted)
        {
            EditNeedsApproval = false;
            StatusMessage = "Approved - make the change and save it within 15 minutes.";
        }
    }

    #endregion

    #region E-compliance (IRN)

    public EComplianceViewModel Compliance
    {
        get
        {
            if (_compliance is not null)
                return _compliance;
            _compliance = new EComplianceViewModel(_client);
            _compliance.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(EComplianceViewModel.IsOpen))
                    OnPropertyChanged(nameof(IsComplianceOpen));
            };
            return _compliance;
        }
    }
    public bool IsComplianceOpen => _compliance?.IsOpen ?? false;

    /// <summary>
    /// Auto-generate (HQ): a freshly posted B2B sale is registered with the
    /// IRP before it prints - Tally's eCompliance "auto" switch. Gated by
    /// active, B2B customer, no existing IRN. Silent . an IRP failure is
    /// shown, posting never depends on it; the manual button covers retries.
    /// </summary>

    private async Task ComplianceThenPrintAsync(VoucherDto saved)
    {

        // Invoice-driven: the company's e-Invoice document type (set in
        // Compliance settings) gates auto-IRN too - any other type prints.
        // Only new bills; the compliance sheet itself decides (sales / challan, company settings,
        // threshold) whether an e-Invoice or e-Way Bill is needed.
        if (IsEditMode)
        {
            return;
        }

        try
        {
            await Compliance.RunAsync(GetCompanyId(), saved);
            StatusMessage = Compliance.EInvoiceDone
                ? $"{StatusMessage} + e-invoiced (IRN {Compliance.Irn![..Math.Min(10, Compliance.Irn.Length)]}…)"
                : StatusMessage;
        }
        catch (Exception ex)
        {
            // Not fatal: the bill stays saved and the Compliance panel retries by hand.


            ErrorMessage = $"Bill saved, but e-invoicing did not complete: {ex.Message}";
        }

        // Then the bill prints as the voucher type's print profile says (preview, print, ask or not).
        AfterSavePrint(saved.Id);
    }

    #endregion

    #region Todays bills (list + cancel when mistaken)


    /// <summary>The "Today's bills" list - the vouchers of the current type
    /// for the voucher date.</summary>
    public BillListViewModel BillList
    {
        get
        {
            if (_billList is not null)
                return _billList;
            _billList = new BillListViewModel(_client);
            // Opening a bill from the list goes through the shell's edit
            // reload, which saves/discard-guards first.
            _billList.BillOpened += id => RequestEdit?.Invoke(id);
            _billList.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(BillListViewModel.IsOpen))
                    OnPropertyChanged(nameof(IsTodaysBillsOpen));
            };
            return _billList;
        }
    }
    public bool IsTodaysBillsOpen => _billList?.IsOpen ?? false;

    [RelayCommand]
    public async Task OpenTodaysBills()
    {
        var company = GetCompanyId();

        if (company == Guid.Empty || SelectedVoucherType is null)
        {
            return;
        }
        // The bills of the screen's VOUCHER DATE (the date field), not
        // necessarily the machine's today . the operator may be working a past date.
        await BillList.OpenAsync(company, SelectedVoucherType.Id,
            $"{SelectedVoucherType.Name} - bill list",
            DateOnly.FromDateTime(VoucherDate.Date));
    }

    [RelayCommand]
    public void CloseTodaysBills() => BillList.Close();

    #endregion
}
