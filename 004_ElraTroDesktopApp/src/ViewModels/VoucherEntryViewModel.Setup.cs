/*
 * Handles what happens after a ledger or stock item is created from the entry screen, checks the
 * GST transport and party details a bill needs before saving, loads staged Sync Center transfers
 * into the bill, and works out which tender (payment) mode applies. `_spotTarget` says where a
 * newly created ledger or item goes: a string key for a header field, or the line model that asked
 * for it. `LoadComplianceSettingsAsync` caches the company record, and `StatutoryDetailProblems`
 * reads that cache. `StatutoryDetailProblems` also sets two flags, and `ShowMandatoryProblems`
 * reads them to open sections, so the check must run before the display. A loaded Sync Center
 * transfer's id is kept until `CompleteSyncInboxAsync` reports the saved voucher and clears it.
 */
using System.Collections.ObjectModel;
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.Client.Apis;
using BranoRel.Application.Features.EntryAlerts;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

public partial class VoucherEntryViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ISpotAlterHost
{
    /// <summary>
    /// Adds the new ledger to each choice list whose groups it belongs to, then puts it into the
    /// field or line named by `_spotTarget`. A "Duties &amp; Taxes" ledger matches two group tests
    /// here, so it lands in both the tax choices and the charge choices.
    /// </summary>
    private void ApplyCreatedLedger(LedgerDto ledger)
    {
        AddOnce(Ledgers, ledger);
        if (InGroup(ledger, "Cash-in-Hand", "Bank Accounts"))
            AddOnce(CashBankLedgers, ledger);
        if (InGroup(ledger, "Duties & Taxes"))
            AddOnce(TaxLedgerChoices, ledger);
        if (InGroup(ledger, "Direct Expenses", "Indirect Expenses", "Direct Incomes", "Indirect Incomes", "Duties & Taxes"))
            AddOnce(ChargeLedgerChoices, ledger);
        if (InGroup(ledger, ItemLedgerGroups()))
            AddOnce(ItemLedgerChoices, ledger);

        // String keys select header fields; the type patterns receive the requesting line itself.
        // Each branch adds the ledger to its own list again before looking it up, so `First` finds
        // it even when the group tests above did not match; without that, `First` would throw.
        switch (_spotTarget)
        {
            case "party":
                SelectParty(ledger);
                StatusMessage = $"Ledger \"{ledger.Name}\" created and selected as the party.";
                break;
            case "itemLedger":
                AddOnce(ItemLedgerChoices, ledger);
                // The lookup by Id selects the list's own entry for this ledger rather than the
                // object passed in.
                ItemLedger = ItemLedgerChoices.First(l => l.Id == ledger.Id);
                StatusMessage = $"Ledger \"{ledger.Name}\" created.";
                break;
            case "tax":
                AddOnce(TaxLedgerChoices, ledger);
                TaxLedger = TaxLedgerChoices.First(l => l.Id == ledger.Id);
                StatusMessage = $"Tax ledger \"{ledger.Name}\" created.";
                break;
            case "account":
                AddOnce(CashBankLedgers, ledger);
                AccountLedger = CashBankLedgers.First(l => l.Id == ledger.Id);
                StatusMessage = $"Account \"{ledger.Name}\" created.";
                break;
            case ChargeLineModel line:
                AddOnce(ChargeLedgerChoices, ledger);
                line.Ledger = ChargeLedgerChoices.First(l => l.Id == ledger.Id);
                StatusMessage = $"Charge ledger \"{ledger.Name}\" created.";
                break;
            case VoucherLineModel line:
                // A line whose choices are not an `ObservableCollection` still gets the ledger
                // assigned, but its choice list is left unchanged.
                if (line.LedgerChoices is ObservableCollection<LedgerDto> lineChoices)
                    AddOnce(lineChoices, ledger);
                line.Ledger = ledger;
                StatusMessage = $"Ledger \"{ledger.Name}\" created.";
                break;
            case MfgExpenseModel expense:
                AddOnce(MfgExpenseChoices, ledger);
                // The second add is skipped when the expense shares the `MfgExpenseChoices` list,
                // which was already updated just above.
                if (expense.LedgerChoices is ObservableCollection<LedgerDto> expChoices && expChoices != MfgExpenseChoices)
                    AddOnce(expChoices, ledger);
                expense.Ledger = ledger;
                StatusMessage = $"Expense ledger \"{ledger.Name}\" created.";
                break;
            default:
                StatusMessage = $"Ledger \"{ledger.Name}\" created.";
                break;
        }
        // The setup warning is recomputed on every path, including when `_spotTarget` matched
        // nothing.
        RefreshSetupWarning();
    }

    /// <summary>
    /// Adds the item to `StockItems` unless one with the same Id is already there, then routes it
    /// to one of three places. It becomes the finished good for `"mfgItem"`, fills a requesting
    /// item line, or otherwise is added to the bill as a new scanned line with quantity 1.
    /// </summary>
    private void ApplyCreatedItem(StockItemDto item)
    {
        if (StockItems.All(s => s.Id != item.Id))
            StockItems.Add(item);
        RefreshQuickItems();

        // The `as string` cast gives null for line-model targets, so the comparison is simply
        // false for them.
        if (_spotTarget as string == "mfgItem")
        {
            SelectedManufacturedItem = item;
            StatusMessage = $"Item \"{item.Name}\" created as the finished good.";
            RefreshSetupWarning();
            return;
        }
        else if (_spotTarget is VoucherItemLineModel line && ItemLines.Contains(line))
        {
            line.StockItem = item;
            // A zero or negative quantity becomes 1, so the line is not left with a zero amount.
            if (line.Quantity <= 0)
                line.Quantity = 1;
            RefreshLineHints(line);
            // The line sync runs so the ledger lines follow the changed item line.
            SyncItemLinesToLedgerLines();
        }
        else
        {
            AddScannedProduct(item, 1);
        }
        StatusMessage = $"Item \"{item.Name}\" created and added to the bill.";
        RefreshSetupWarning();
    }

    /// <summary>
    /// Fetches the company once and caches it along with the company id. The fetch is skipped when
    /// no company is selected, or when the same company is already cached and `force` is false. Any
    /// failure is swallowed and the previous cache is kept; with no cache,
    /// `StatutoryDetailProblems` reports nothing.
    /// </summary>
    private async Task LoadComplianceSettingsAsync(bool force = false)
    {
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty || (!force && _complianceCompany is not null && _complianceCompanyId == companyId))
            return;
        try
        {
            var company = await _client.Companies.GetByIdAsync(companyId);
            _complianceCompany = company;
            _complianceCompanyId = companyId;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the first value that is not null or blank, or null if every value is. For example,
    /// `("", "  ", "A")` returns "A".
    /// </summary>
    private static string? FirstFilled(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

    /// <summary>
    /// Builds the list of missing statutory details and sets `_statutoryNeedsTransport` /
    /// `_statutoryNeedsParty` for `ShowMandatoryProblems`. Both flags are reset first so results
    /// from an earlier call do not linger.
    /// </summary>
    internal List<string> StatutoryDetailProblems()
    {
        _statutoryNeedsTransport = _statutoryNeedsParty = false;
        var problems = new List<string>();

        var category = SelectedVoucherType?.Category;
        // Inventory-only entry and material in/out vouchers get no statutory checks.
        if (IsInventoryOnlyMode || category is VoucherCategory.MaterialIn or VoucherCategory.MaterialOut)
            return problems;
        var company = _complianceCompany;
        if (company is null)
            return problems;

        var party = SelectedPartyLedger;
        // Values typed on the bill take precedence over those saved on the party ledger.
        var billGstin = FirstFilled(BuyerGstin, party?.Gstin);
        var destinationPincode = FirstFilled(ConsigneePincode, BuyerPincode, party?.PinCode);
        // The larger of the two totals is used; for example, debit 50,000 and credit 49,000 gives
        // 50,000.
        var billValue = Math.Max(TotalDebit, TotalCredit);
        var hasVehicle = !string.IsNullOrWhiteSpace(VehicleNumber) || !string.IsNullOrWhiteSpace(TransportDocNo);

        // With a threshold of 50,000, a 50,000 bill needs an e-Way Bill (the test is `>=`). A
        // threshold of 0 or less turns the check off entirely.
        var needsEWayBill = company.IsEWayBillApplicable
            && company.EWayBillThreshold > 0
            && billValue >= company.EWayBillThreshold;
        // An e-Invoice is required only when e-Invoice applies and a buyer GSTIN is found on the
        // bill or the party.
        var needsEInvoice = company.IsEInvoiceApplicable && !string.IsNullOrWhiteSpace(billGstin);

        if (needsEWayBill)
        {
            var why = $"this bill is ₹{billValue:N2} and e-Way Bill applies from ₹{company.EWayBillThreshold:N2}";
            if (string.IsNullOrWhiteSpace(TransportMode))
            {
                problems.Add("Mode of transport (Dispatch & transport details) - needed for the e-Way Bill: " + why + ".");
                _statutoryNeedsTransport = true;
            }
            // This pattern is true for a null, zero or negative distance.
            if (DistanceKm is not (> 0))
            {
                problems.Add("Distance in km (Dispatch & transport details) - the actual distance to the buyer, not 0.");
                _statutoryNeedsTransport = true;
            }
            if (!hasVehicle)
            {
                problems.Add("Vehicle number (Dispatch & transport details) - or the transport document number for rail / air / ship.");
                _statutoryNeedsTransport = true;
            }
            if (destinationPincode is null)
            {
                problems.Add("Delivery pincode (Party details) - or save it on the customer's ledger once, for every bill.");
                _statutoryNeedsParty = true;
            }
        }
        else if (company.RequireDispatchDetailsBeforeSave && !hasVehicle)
        {
            problems.Add("Vehicle number or transport document number (Dispatch & transport details) - your company asks for dispatch details on every invoice (Settings › GST Configuration).");
            _statutoryNeedsTransport = true;
        }

        // `_statutoryNeedsParty` at this point means the pincode was already reported under the
        // e-Way Bill, so this avoids listing it twice.
        if (needsEInvoice && destinationPincode is null && !_statutoryNeedsParty)
        {
            problems.Add("Buyer pincode (Party details) - needed for the e-Invoice of a sale to a GST-registered buyer.");
            _statutoryNeedsParty = true;
        }

        return problems;
    }

    /// <summary>
    /// Marks missing fields and opens the sections that hold them, then shows the problems in
    /// several places at once. `problems[0]` is read, so the list must not be empty.
    /// </summary>
    private void ShowMandatoryProblems(List<string> problems)
    {
        HighlightMissingParty = !IsInventoryOnlyMode && IsItemInvoiceMode && SelectedPartyLedger is null;
        HighlightMissingItemLedger = !IsInventoryOnlyMode && IsItemInvoiceMode && _itemLedger is null;
        HighlightMissingAccount = IsSingleAccountMode && _accountLedger is null;

        // Besides the statutory flags, missing party or item ledger, a missing manual number, and
        // a missing mandatory narration also open their sections.
        if (IsItemInvoiceMode && (SelectedPartyLedger is null || _itemLedger is null))
            ShowPartySection = true;
        if (SelectedVoucherType is { } vt && (IsManualNumbering && string.IsNullOrWhiteSpace(VoucherNumber)
            || vt.IsNarrationMandatory && string.IsNullOrWhiteSpace(Narration)))
            ShowVoucherDetails = true;
        if (_statutoryNeedsTransport)
        {
            ShowPartySection = true;
            ShowDispatch = true;
        }
        if (_statutoryNeedsParty)
        {
            ShowPartySection = true;
            ShowPartyDetails = true;
        }

        // One problem is shown inline; several are shown as a bulleted list on separate lines.
        var message = problems.Count == 1
            ? "Please fill in before saving: " + problems[0]
            : "Please fill in before saving:\n• " + string.Join("\n• ", problems);
        ValidationWarning = message;
        FlashMessage = message;
        ErrorMessage = problems[0];
        // The notification carries the full text for a single problem, or only a count when there
        // are several.
        RequestNotification?.Invoke(
            "Details needed",
            problems.Count == 1 ? problems[0] : $"{problems.Count} details are needed before saving - see the list on the bill.",
            true);
    }

    // --- Import from incoming Sync Centre transfers ---------------------

    [RelayCommand]
    public async Task OpenSyncCentreImportDialogAsync()
    {
        // The dialog opens before the fetch, so the loading status is visible while the request
        // runs.
        ErrorMessage = null;
        StatusMessage = null;
        SyncCentreStatusInfo = "Loading vouchers imported in Sync Center...";
        IsSyncCentreImportOpen = true;
        await RefreshStagedSyncVouchersAsync();
    }

    [RelayCommand]
    public void CloseSyncCentreImportDialog() => IsSyncCentreImportOpen = false;

    /// <summary>
    /// Reads the staged vouchers for the current company. A null response becomes an empty list. On
    /// any error the list is cleared and the error text is shown in the status line.
    /// </summary>
    private async Task RefreshStagedSyncVouchersAsync()
    {
        try
        {
            var companyId = GetCompanyId();
            var rows = await _client.HttpClient
                .GetFromJsonAsync<List<BranoRel.Application.Features.BranchSync.Inbox.SyncInboxVoucherDto>>(
                    $"api/v1/companies/{companyId}/sync-inbox/vouchers",
                    BranoRel.Application.Features.BranchSync.Services.SyncJson.Options)
                ?? [];
            // The full list is kept apart from the displayed one, so changing the search filter
            // does not need a new request.
            _allSyncInbox = rows.Select(r => new SyncInboxRow { Dto = r }).ToList();
            ApplySyncInboxFilter();
            SyncCentreStatusInfo = HasStagedSyncVouchers
                ? $"{_allSyncInbox.Count} voucher(s) waiting. Pick a reference number to load it, check it, then save."
                : "Nothing waiting. In Sync Center, select the transfer and click 'Import to ElraTro' first.";
        }
        catch (Exception ex)
        {
            _allSyncInbox = [];
            ApplySyncInboxFilter();
            SyncCentreStatusInfo = "Could not read the Sync Center vouchers: " + ex.Message;
        }
    }

    /// <summary>
    /// Shows rows whose reference, source branch or narration contains the trimmed search term,
    /// ignoring case; a blank term shows every row. It then selects the first shown row, or
    /// nothing.
    /// </summary>
    private void ApplySyncInboxFilter()
    {
        var term = (SyncCentreSearchFilter ?? string.Empty).Trim();
        var filtered = term.Length == 0
            ? _allSyncInbox
            : _allSyncInbox.Where(r => r.ReferenceNumber.Contains(term, StringComparison.OrdinalIgnoreCase)
                || r.SourceBranchName.Contains(term, StringComparison.OrdinalIgnoreCase)
                || (r.Dto.Narration?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false)).ToList();
        StagedSyncVouchers.Clear();
        foreach (var row in filtered)
            StagedSyncVouchers.Add(row);
        HasStagedSyncVouchers = StagedSyncVouchers.Count > 0;
        SelectedStagedSyncVoucher = StagedSyncVouchers.FirstOrDefault();
    }

    /// <summary>Loads one incoming Sync Centre transfer into this screen's bill lines (numbers and
    /// rates pre-filled) so the branch can adjust quantities and rates before saving. Lines whose item
    /// isn't in this company's item master yet show their name and rate with no item picked -
    /// the branch either fixes those on the row, or imports the item master first and reloads this voucher.</summary>
    [RelayCommand]
    public async Task LoadSelectedSyncVoucherAsync(SyncInboxRow? voucherParam = null)
    {
        // A row passed to the command takes precedence over the current selection.
        var target = voucherParam ?? SelectedStagedSyncVoucher;
        if (target is null)
        {
            ErrorMessage = "Choose a reference number to load.";
            return;
        }
        try
        {
            // Masters are loaded first when no items are present; otherwise no incoming line could
            // be matched.
            if (StockItems.Count == 0)
                await LoadMastersAsync(true);

            var dto = target.Dto;
            ReferenceNumber = dto.ReferenceNumber;
            BillReference = dto.ReferenceNumber;
            // A blank narration on the transfer is replaced with "Sync Center" plus its reference.
            Narration = string.IsNullOrWhiteSpace(dto.Narration) ? "Sync Center " + dto.ReferenceNumber : dto.Narration;

            // drop blank item lines (no item picked)
            for (var i = ItemLines.Count - 1; i >= 0; i--)
                if (ItemLines[i].StockItemId == Guid.Empty)
                    ItemLines.RemoveAt(i);

            // Every kind other than "TransferOut" is treated as inward stock.
            var incoming = dto.Kind != "TransferOut";
            var unmatched = new List<string>();
            foreach (var l in dto.Lines)
            {
                // Matching tries the part number first and falls back to the item name; a blank
                // part number goes straight to the name.
                var item = string.IsNullOrWhiteSpace(l.PartNumber) ? null : FindImportItem(l.PartNumber);
                item ??= FindImportItem(l.ItemName);
                // A non-positive incoming quantity becomes 1.
                var line = new VoucherItemLineModel { Quantity = l.Quantity > 0 ? l.Quantity : 1, IsInward = incoming };
                TrackItemLine(line);
                ItemLines.Add(line);
                // Unmatched lines keep the incoming name and rate, with no item picked, so the
                // user can fix the row.
                if (item is null)
                {
                    unmatched.Add(l.ItemName);
                    line.StockItemName = l.ItemName;
                    line.Rate = l.Rate;
                    continue;
                }
                line.StockItem = item;
                // A zero incoming rate leaves whatever rate the line has after the item was set.
                if (l.Rate > 0)
                    line.Rate = l.Rate;
                // The quantity is assigned again after `StockItem`, so the incoming quantity is
                // what remains on the line.
                line.Quantity = l.Quantity > 0 ? l.Quantity : 1;
            }
            // If no lines remain, one empty line is added so the grid is never left empty.
            if (ItemLines.Count == 0)
                AppendItemLine();
            SyncItemLinesToLedgerLines();
            RecalculateTotals();

            // These values are read by `CompleteSyncInboxAsync` after the voucher is saved.
            _loadedSyncInboxId = dto.Id;
            _loadedSyncInboxReference = dto.ReferenceNumber;
            IsSyncCentreImportOpen = false;

            var message = $"Loaded {dto.Lines.Count} line(s) from {dto.ReferenceNumber}. Check quantities and rates, then save.";
            // At most three names are listed; for example, five unmatched items show the first
            // three followed by "...".
            if (unmatched.Count > 0)
                message += $" {unmatched.Count} item(s) are not in this company's item master ("
                    + string.Join(", ", unmatched.Take(3)) + $"{(unmatched.Count > 3 ? "..." : "")}) - "
                    + "import HQ's master package in Sync Center first, or pick the item on those rows.";
            StatusMessage = message;
            RequestNotification?.Invoke("Loaded from Sync Center", message, unmatched.Count > 0);
        }
        catch (Exception ex)
        {
            ErrorMessage = "Could not load " + target.ReferenceNumber + ": " + ex.Message;
        }
    }

    /// <summary>Once a Sync Centre transfer is loaded and then saved as a voucher, records the saved
    /// voucher's id against the transfer and marks it complete so it stops being listed. A failure here
    /// shows a warning but never blocks the save itself - the bill is already in the books at that point.</summary>
    private async Task CompleteSyncInboxAsync(Guid savedVoucherId)
    {
        // Returns at once when no transfer was loaded into this bill.
        if (_loadedSyncInboxId is not { } id)
            return;
        var referenceSnapshot = _loadedSyncInboxReference;
        // The id is cleared before posting, so a failed completion is not retried on the next
        // save; the snapshot keeps the reference for the warning text.
        _loadedSyncInboxId = null;
        _loadedSyncInboxReference = null;
        try
        {
            var response = await _client.HttpClient.PostAsJsonAsync(
                $"api/v1/companies/{GetCompanyId()}/sync-inbox/vouchers/{id}/complete",
                new { savedVoucherId });
            // A non-success status throws here and ends up in the warning below.
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            RequestNotification?.Invoke(
                "Sync Center",
                $"The voucher was saved, but {referenceSnapshot} could not be marked as done in Sync Center ({ex.Message}). It will still be listed there.",
                true);
        }
    }

    public bool IsPosInvoice => SelectedVoucherType is { Category: VoucherCategory.PosInvoice } && IsAccountedInvoice;

    /// <summary>An accounted sale made against a Cash-in-Hand party.</summary>
    private bool IsCashPartySale => IsSalesInvoice && IsAccountedInvoice && !IsPosInvoice
        && SelectedPartyLedger is { } _party && InGroup(_party, "Cash-in-Hand");

    /// <summary>Counter tender - how a POS or cash-party sale is settled.</summary>
    public bool IsCounterTender => IsPosInvoice || IsCashPartySale;

    /// <summary>Credit-sale tender - an accounted sale that is neither a POS invoice nor a cash-party sale.</summary>
    public bool IsSalesTender => IsSalesInvoice && IsAccountedInvoice && !IsPosInvoice && !IsCashPartySale;

    /// <summary>Tender (F4) is available on a POS invoice or an accounted sale when saving new, and
    /// when editing only on a counter-tender bill.</summary>
    public bool IsTenderAvailable => (IsPosInvoice || (IsSalesInvoice && IsAccountedInvoice))
        && (!IsEditMode || IsCounterTender);

    public string TenderButtonText => "💳 Payment · F4";

    /// <summary>An accounted sale being edited that isn't a counter sale.</summary>
    public bool IsTenderBillInEdit => (IsPosInvoice || (IsSalesInvoice && IsAccountedInvoice))
        && IsEditMode && !IsCounterTender;

    /// <summary>Runs the entry alerts for the lines on the bill before it is saved; returns false if
    /// the user chose to go back to the bill and change something.</summary>
    private async Task<bool> PassEntryAlertsAsync()
    {
        // Purchase is checked first; any other voucher that is neither a purchase nor a sale skips
        // the alerts.
        var side = IsPurchaseInvoice ? "Purchase" : (IsSalesInvoice || IsPosInvoice ? "Sales" : null);
        if (side is null || IsInventoryOnlyMode)
            return true;

        if (side == "Sales" && await SaleBlockAsync() is { } saleProblem)
        {
            // Only the first line of the block message goes into the status; the dialog shows the
            // full text.
            StatusMessage = "Not saved - " + saleProblem.Split('\n')[0];
            await MessageWindow.ShowAsync("Sale blocked by Sales Configuration", saleProblem);
            return false;
        }

        // Only lines with an item and a positive quantity are checked. A discount given as a value
        // is turned into a percent; for example, quantity 2 at rate 100 with a 30 discount gives
        // 30 / 200 × 100 = 15.00.
        var lines = ItemLines
            .Where(l => l.StockItemId != Guid.Empty && l.Quantity > 0)
            .Select(l => new EntryAlertLine(
                l.StockItemId,
                l.BaseUnitQuantity,
                l.BaseRate,
                l.DiscountPercent > 0
                    ? l.DiscountPercent
                    : (l.DiscountValue > 0 && l.Quantity * l.Rate > 0
                        ? Math.Round(l.DiscountValue / (l.Quantity * l.Rate) * 100m, 2, MidpointRounding.AwayFromZero)
                        : 0m)))
            .ToList();
        // With no qualifying lines, the save goes ahead without a server call.
        if (lines.Count == 0)
            return true;

        IReadOnlyList<EntryAlert> raised;
        try
        {
            raised = await EntryAlertsApi.CheckAsync(
                _client,
                GetCompanyId(),
                side,
                SelectedPartyLedger?.Id,
                DateOnly.FromDateTime(VoucherDate.DateTime),
                // The bill's reference is only passed on a purchase bill.
                IsPurchaseInvoice ? ReferenceNumber?.Trim() : null,
                NetPartyAmount,
                lines,
                editingVoucherId: IsEditMode ? EditingVoucherId : null);
        }
        catch
        {
            return true; // never block the save on the alert round trip.
        }

        if (raised.Count == 0)
            return true;

        // The user decides whether to go on; returning false stops the save.
        var proceed = await EntryAlertsWindow.AskAsync(raised);
        if (!proceed)
            StatusMessage = "Not saved - correct the bill (or save anyway).";
        return proceed;
    }

    /// <summary>Remembers each item's total outward quantity as saved on the voucher being edited.
    /// Inward lines are left out.</summary>
    private void RememberEditQuantities(VoucherDto v)
    {
        // Rebuilds the map from scratch, keyed by item. For example, two outward lines of the same
        // item with quantities 3 and 2 store 5.
        _editOriginalQty.Clear();
        foreach (var group in v.ItemLines.Where(l => !l.IsInward).GroupBy(l => l.StockItemId))
            _editOriginalQty[group.Key] = group.Sum(l => l.Quantity);
    }
}
