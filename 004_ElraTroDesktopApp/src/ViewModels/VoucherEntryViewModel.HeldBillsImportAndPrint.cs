/*
 * Holds the parts of the voucher entry screen that sit around the item grid: recalling and
 * deleting held bills, importing item lines from an Excel or CSV sheet, and writing a matching
 * import template. It also covers the sales credit-limit warning, extra charge lines, actions on
 * the last-saved voucher and the one-line summaries of collapsed sections. The after-save print
 * choice is kept in the voucher type's print profile. Printing, sharing, label printing,
 * compliance and discard confirmation are raised as events for the window to carry out. Many of
 * these steps resync ledger lines or raise property changes so the grid, totals and summaries stay
 * consistent.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.Infrastructure;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;

using ElraTro.Desktop.Core.Printing;

namespace ElraTro.Desktop.App.ViewModels;

public partial class VoucherEntryViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ISpotAlterHost
{
    // ── Held bills ──
    [RelayCommand]
    public void DeleteHeldBill(HeldBill bill)
    {
        // A null bill is ignored.
        if (bill == null) return;
        // Rewrites the stored held bills without the entry whose Id matches, so removal goes by Id
        // rather than by object reference.
        WriteHeldBills(ReadHeldBills().Where(b => b.Id != bill.Id).ToList());
        // Closes the panel once the held-bills list is empty after the write, so an empty panel is
        // never left open.
        if (HeldBills.Count == 0) IsHeldBillsOpen = false;
    }

    [RelayCommand]
    public void OpenHeldBills()
    {
        // Recall only works on a new bill; in edit mode the panel stays closed and the user is
        // told to save or cancel first.
        if (IsEditMode)
        {
            StatusMessage = "Recall works on a new bill - save or cancel this change first.";
            return;
        }
        // Loads before the count check so the check sees the current stored list, not the last one
        // shown.
        LoadHeldBills();
        if (HeldBills.Count == 0) { StatusMessage = "No bills on hold. Use Hold (F6) to park a bill."; return; }
        IsHeldBillsOpen = true;
    }

    [RelayCommand] public void CloseHeldBills() => IsHeldBillsOpen = false;

    // ── item import from Excel/CSV (bills mode) ──
    private static bool TryNumber(string text, out decimal value) => decimal.TryParse(
        (text ?? string.Empty).Replace("₹", string.Empty).Replace(",", string.Empty).Replace("%", string.Empty).Trim(),
        NumberStyles.Number, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Trims, lowercases with the invariant culture and collapses runs of spaces into one, so "
    /// Item   NAME " and "item name" compare equal; other whitespace such as tabs is kept.
    /// </summary>
    private static string Norm(string s) => string.Join(' ',
        (s ?? string.Empty).Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Finds the stock item a sheet cell refers to, or null when the key is blank or nothing
    /// matches.
    /// </summary>
    private StockItemDto? FindImportItem(string key)
    {
        var k = Norm(key);
        if (k.Length == 0) return null;
        // The lookups run in a fixed order of name, then alias, then part number, then barcode,
        // and the first hit in StockItems order wins; a name match beats another item that lists
        // the same text as an alias.
        return StockItems.FirstOrDefault(s => Norm(s.Name) == k)
            ?? StockItems.FirstOrDefault(s => s.Aliases != null && s.Aliases.Any(a => Norm(a) == k))
            ?? StockItems.FirstOrDefault(s => Norm(s.PartNumber) == k)
            ?? StockItems.FirstOrDefault(s => Norm(s.Barcode) == k);
    }

    [RelayCommand]
    public async Task ImportItemsFromExcelAsync()
    {
        // Import only applies while the screen is in item invoice mode; otherwise the command does
        // nothing.
        if (!IsItemInvoiceMode) return;
        try
        {
            var path = await FileDialogs.OpenAsync("Import items from Excel / CSV", "Excel or CSV", new[] { "xlsx", "csv" });
            if (string.IsNullOrEmpty(path)) return;
            // Loads the masters when the stock item list is still empty, so name matching has
            // something to match against.
            if (StockItems.Count == 0) await LoadMastersAsync(true);

            var rows = SheetReader.Read(path);
            // Row 0 is the heading row, so at least two rows are needed for any data.
            if (rows.Count < 2) { ErrorMessage = "The file has no data rows."; return; }
            // Headings are normalised the same way as item names, so the comparisons against the
            // heading sets ignore case and extra spaces.
            var header = rows[0].Select(Norm).ToArray();
            var nameIdx = Array.FindIndex(header, h => ImportNameHeaders.Contains(h));
            var qtyIdx = Array.FindIndex(header, h => ImportQtyHeaders.Contains(h));
            // Picks the first heading starting with "rate" or "price" that mentions neither "incl"
            // nor "mrp"; "rate (excl. tax)" matches, while "rate inclusive of tax" and "mrp rate"
            // do not.
            var rateIdx = Array.FindIndex(header, h => (h.StartsWith("rate", StringComparison.Ordinal) || h.StartsWith("price", StringComparison.Ordinal))
                && !h.Contains("incl", StringComparison.Ordinal) && !h.Contains("mrp", StringComparison.Ordinal));
            var unitIdx = Array.FindIndex(header, h => ImportUnitHeaders.Contains(h));
            var freeIdx = Array.FindIndex(header, h => ImportFreeHeaders.Contains(h));
            var inclIdx = Array.FindIndex(header, h => ImportInclHeaders.Contains(h));
            var discPctIdx = Array.FindIndex(header, h => ImportDiscPctHeaders.Contains(h));
            var discValueIdx = Array.FindIndex(header, h => ImportDiscValueHeaders.Contains(h));
            var narrationIdx = Array.FindIndex(header, h => ImportNarrationHeaders.Contains(h));
            // Only the item and quantity columns are required; every other index may be -1, and
            // Cell then returns null for it.
            if (nameIdx < 0 || qtyIdx < 0)
            { ErrorMessage = "Could not find the item and quantity columns. Use headings such as \"Item Name\" and \"Quantity\" (optional \"Rate\")."; return; }

            // Clear the leftover blank row before adding.
            for (var i = ItemLines.Count - 1; i >= 0; i--)
                if (ItemLines[i].StockItemId == Guid.Empty) ItemLines.RemoveAt(i);

            // Counts imported lines and collects the skipped names for the closing status message.
            var imported = 0; var missing = new List<string>();
            // Starts at 1 to skip the heading row.
            for (var r = 1; r < rows.Count; r++)
            {
                var row = rows[r];
                // Returns null for a missing column or for a row shorter than the heading row.
                string? Cell(int i) => i >= 0 && i < row.Length ? row[i] : null;
                var name = Cell(nameIdx)?.Trim();
                // Rows without a name are skipped silently and not reported as skipped.
                if (string.IsNullOrEmpty(name)) continue;
                var qtyText = Cell(qtyIdx)?.Trim();
                // A quantity that fails to parse, or is zero or negative, skips the row and
                // reports it as "name (quantity)".
                if (!decimal.TryParse(qtyText, NumberStyles.Any, CultureInfo.InvariantCulture, out var qty) || qty <= 0)
                { missing.Add(name + " (quantity)"); continue; }
                var item = FindImportItem(name);
                // A name that matches no stock item is reported by itself in the skipped list.
                if (item == null) { missing.Add(name); continue; }

                // Lines are outward for sales, delivery notes, debit notes and material out; any
                // other category, or no selected voucher type, gives an inward line.
                var line = new VoucherItemLineModel { Quantity = qty, IsInward = !(SelectedVoucherType?.Category is VoucherCategory.Sales or VoucherCategory.DeliveryNote or VoucherCategory.DebitNote or VoucherCategory.MaterialOut) };
                TrackItemLine(line);
                ItemLines.Add(line);
                line.StockItem = item;
                var unitText = Norm(Cell(unitIdx)?.Trim() ?? string.Empty);
                // The unit column switches the line to the item's alternate unit when it says
                // "alternate", "alt" or "alternative" or equals the alternate unit's symbol; the
                // quantity is set again after ToggleUnit so the sheet's number stands in that
                // unit.
                if (unitText.Length > 0 && line.HasAlternateUnit
                    && (unitText == "alternate" || unitText == "alt" || unitText == "alternative" || unitText == Norm(line.AlternateUnitSymbol)))
                { line.ToggleUnit(); line.Quantity = qty; }
                // A usable exclusive rate wins over the inclusive rate; a blank cell or negative
                // value falls through, so a row with an empty rate and an inclusive rate of 118
                // sets InclusiveRate to 118.
                if (rateIdx >= 0 && TryNumber(Cell(rateIdx) ?? string.Empty, out var rate) && rate >= 0 && !string.IsNullOrEmpty(Cell(rateIdx)))
                    line.Rate = rate;   // after the unit switch so it stays the excl-tax rate
                else if (inclIdx >= 0 && TryNumber(Cell(inclIdx) ?? string.Empty, out var incl) && incl >= 0 && !string.IsNullOrEmpty(Cell(inclIdx)))
                    line.InclusiveRate = incl;

                // Free quantity column.
                if (TryNumber(Cell(freeIdx) ?? string.Empty, out var free) && free > 0) line.FreeQuantity = free;
                // Narration column - a free-text note.
                var narration = Cell(narrationIdx)?.Trim();
                // Narration longer than 500 characters is cut to its first 500.
                if (!string.IsNullOrEmpty(narration)) line.Narration = narration.Length > 500 ? narration[..500] : narration;
                // "Discount"/"Discount %" - an amount wins over a percentage when both are there.
                if (TryNumber(Cell(discValueIdx) ?? string.Empty, out var discValue) && discValue > 0) line.DiscountValue = discValue;
                else if (TryNumber(Cell(discPctIdx) ?? string.Empty, out var discPct) && discPct > 0) line.DiscountPercent = Math.Min(100m, discPct);
                // Only rows that reached this point count as imported.
                imported++;
            }
            // When every row was skipped and the blank lines were removed, one empty line is added
            // back so the grid is never left without a line.
            if (ItemLines.Count == 0) AppendItemLine();
            // Ledger lines are synced from the item lines before totals are recalculated.
            SyncItemLinesToLedgerLines();
            RecalculateTotals();
            // Lists at most eight skipped names; with ten skipped rows it shows the first eight
            // followed by " ...".
            StatusMessage = $"Imported {imported} item line(s) from {Path.GetFileName(path)}."
                + (missing.Count > 0 ? $" Skipped {missing.Count}: {string.Join(", ", missing.Take(8))}{(missing.Count > 8 ? " ..." : string.Empty)}" : string.Empty);
        }
        catch (Exception ex) { ErrorMessage = "Could not import the file: " + ex.Message; }
    }

    [RelayCommand]
    public async Task SaveImportTemplateAsync()
    {
        try
        {
            // The user can cancel the save dialog, in which case nothing is written.
            var path = await FileDialogs.SaveAsync("Save item import template", "invoice-items-template", "csv", "CSV file");
            if (string.IsNullOrEmpty(path)) return;
            // These headings are chosen to match the column lookups in the import, including the
            // rate heading that the exclusive-rate rule accepts.
            const string header = "Stock Item Name,Quantity,Unit (main or alternate),Free Qty,Rate (excl. tax),Rate inclusive of tax,Discount %,Discount Value,Narration";
            // Up to three sample rows use the first stock items with quantity 1 and their main
            // unit; embedded quotes are doubled as CSV requires.
            var samples = StockItems.Take(3).Select(s => $"\"{s.Name.Replace("\"", "\"\"")}\",1,\"{(s.UnitSymbol ?? string.Empty).Replace("\"", "\"\"")}\",,,,,,");
            // UTF8Encoding(true) writes a byte order mark, which lets spreadsheet programs read
            // non-ASCII text such as the rupee sign correctly.
            await File.WriteAllTextAsync(path, header + "\r\n" + string.Join("\r\n", samples) + "\r\n",
                new System.Text.UTF8Encoding(true));
            StatusMessage = "Template saved to " + path + ".";
        }
        catch (Exception ex) { ErrorMessage = "Could not save the template: " + ex.Message; }
    }

    /// <summary>Warns when the selected party's balance with this bill added goes over its
    /// credit limit; past 90% of the limit gives a softer note.</summary>
    private void UpdateCreditLimitWarning()
    {
        // The warning only applies to a new sales invoice for a party with a positive credit limit
        // and a known debit balance; in every other case it is cleared.
        var party = SelectedPartyLedger;
        if (!IsSalesInvoice || EditingVoucherId.HasValue || party?.CreditLimit is not > 0
            || _partyBalanceDr is not { } balance)
        {
            CreditLimitWarning = null;
            return;
        }
        var limit = party.CreditLimit!.Value;
        // With a limit of 100000, a balance of 85000 and a bill of 10000, the total after the bill
        // is 95000, which is above 90% of the limit and gives the softer note; a bill of 20000
        // gives 105000, which is over the limit by 5000.
        var after = balance + GrandTotal;
        CreditLimitWarning = after > limit
            ? $"⚠ Credit limit ₹{limit:N2} exceeded: balance after this bill ₹{after:N2} Dr (over by ₹{after - limit:N2})."
            : after > limit * 0.9m ? $"Near the credit limit: ₹{after:N2} of ₹{limit:N2} after this bill." : null;
    }

    public static IReadOnlyList<string> TransportModes { get; } = ["", "Road", "Rail", "Air", "Ship"];

    /// <summary>
    /// Any nonzero total counts, including a negative one.
    /// </summary>
    public bool HasCharges => ChargesTotal != 0m;

    /// <summary>Adds a charge line; any change to it re-syncs the ledger lines.</summary>
    [RelayCommand]
    public void AddCharge()
    {
        var charge = new ChargeLineModel { LedgerChoices = ChargeLedgerChoices };
        // Any property change on the charge, such as its amount or ledger, resyncs the ledger
        // lines so they follow the charge.
        charge.PropertyChanged += (_, _) => SyncItemLinesToLedgerLines(); // amount/ledger changed
        Charges.Add(charge);
    }

    [RelayCommand]
    public void RemoveCharge(ChargeLineModel charge)
    {
        // A null charge is ignored; otherwise removing a charge resyncs the ledger lines.
        if (charge == null) return;
        Charges.Remove(charge);
        SyncItemLinesToLedgerLines();
    }

    public bool HasLastSaved => LastSavedId.HasValue;

    /// <summary>True when the last-saved voucher is a purchase with item lines, so labels can be
    /// printed for it.</summary>
    public bool CanPrintBarcodes
    {
        get
        {
            // The cached voucher must be the one LastSavedId points to, so a stale cache from
            // another save never drives label printing; only purchases qualify.
            if (LastSavedId is not { } id || _lastSavedVoucher is not { } v || v.Id != id
                || v.VoucherCategory != VoucherCategory.Purchase) return false;
            return v.ItemLines.Count > 0;
        }
    }

    /// <summary>Raised with (stockItemId, quantity) pairs when labels are to be printed.</summary>
    public event Action<IReadOnlyList<(Guid StockItemId, decimal Quantity)>>? RequestBarcodePrint;

    [RelayCommand]
    public void PrintBarcodesForLastSaved()
    {
        // Repeats the CanPrintBarcodes check so the command does nothing when its button state is
        // out of date.
        if (!CanPrintBarcodes) return;

        // One entry per item line with its quantity.
        RequestBarcodePrint?.Invoke(
            _lastSavedVoucher!.ItemLines.Select(l => (l.StockItemId, l.Quantity)).ToList());
    }

    /// <summary>Raised when asked to open the compliance actions for the last-saved voucher.</summary>
    public event Action? RequestCompliance;

    [RelayCommand]
    public void OpenCompliance() => RequestCompliance?.Invoke();

    [RelayCommand]
    public void PrintLastSaved()
    {
        // Nothing happens when no voucher has been saved in this session or the saved bar was
        // dismissed.
        if (LastSavedId.HasValue) RequestPrint?.Invoke(LastSavedId.Value);
    }

    /// <summary>The window opens the send-copy flow for a saved voucher.</summary>
    public event Action<Guid>? RequestShare;

    [RelayCommand]
    public void ShareLastSaved()
    {
        // Same rule as printing: only a voucher still shown on the saved bar can be shared.
        if (LastSavedId.HasValue) RequestShare?.Invoke(LastSavedId.Value);
    }

    /// <summary>Sends a copy of the voucher being edited - refused while the screen holds
    /// unsaved changes or no saved voucher.</summary>
    [RelayCommand]
    public void ShareCurrentVoucher()
    {
        // A refusal is shown both in the status line and as a notification; when there is none,
        // edit mode with a voucher id is guaranteed, so the id read below is set.
        if (SavedCopyRefusal("send") is { } refusal) { StatusMessage = refusal; RequestNotification?.Invoke("Not saved", refusal, true); return; }
        RequestShare?.Invoke(EditingVoucherId!.Value);
    }

    /// <summary>Non-null when a printed/sent copy would not match the voucher on screen.</summary>
    private string? SavedCopyRefusal(string what)
    {
        // For a new voucher, the user is told to save first when nothing was saved or data has
        // been typed; otherwise they are pointed to the saved bar for the last bill.
        if (!IsEditMode || EditingVoucherId == null)
            return LastSavedId == null || HasEnteredData
                ? "Save the voucher first (Ctrl+S) - a voucher is printed or sent only after it is saved."
                : "This voucher is not saved. To " + what + " the bill saved last, use the button on the green \"saved\" bar above.";
        // When editing a saved voucher, unsaved changes block the copy; a voucher with no changes
        // gives null, so the copy may go ahead.
        return HasEnteredData
            ? "Save your changes first (Ctrl+S) - otherwise the copy without them would be " + (what == "send" ? "sent" : "printed") + "."
            : null;
    }

    [RelayCommand]
    public void DismissLastSaved() => LastSavedId = null;

    // Voucher details strip: one compact summary line when collapsed (type · date ·
    // voucher no. · reference).
    public string VoucherDetailsSummary => string.Join("   ·   ", new[]
    {
        SelectedVoucherType?.Name,
        VoucherDate.ToString("dd-MMM-yyyy"),
        string.IsNullOrWhiteSpace(VoucherNumber) ? null : "No. " + VoucherNumber,
        string.IsNullOrWhiteSpace(ReferenceNumber) ? null : "Ref " + ReferenceNumber,
    }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>One-line summary of the party section; a prompt when nothing's picked.</summary>
    public string PartySummary
    {
        get
        {
            // Blank names are dropped, so a party with no item or tax ledger shows only the party
            // name.
            var parts = new[] { SelectedPartyLedger?.Name, ItemLedger?.Name, TaxLedger?.Name }
                .Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            return parts.Count == 0 ? "Not selected yet - click Expand" : string.Join("   ·   ", parts);
        }
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Changes to any source listed in SummarySources also raise the two summary properties.
        // Calling base directly means those extra notifications do not run through this check
        // again.
        if (e.PropertyName != null && SummarySources.Contains(e.PropertyName))
        {
            base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(VoucherDetailsSummary)));
            base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(PartySummary)));
        }
    }

    /// <summary>True when the selected voucher type is a purchase.</summary>
    public bool IsPurchaseInvoice => SelectedVoucherType?.Category == VoucherCategory.Purchase;

    /// <summary>True when the selected voucher type is a sale.</summary>
    public bool IsSalesInvoice => SelectedVoucherType?.Category == VoucherCategory.Sales;

    [RelayCommand]
    public void ToggleVoucherDetails() => ShowVoucherDetails = !ShowVoucherDetails;
    [RelayCommand]
    public void TogglePartySection() => ShowPartySection = !ShowPartySection;
    [RelayCommand]
    public void ToggleQuickAdd() => ShowQuickAdd = !ShowQuickAdd;

    /// <summary>Whether the quick-pick panel inside the Party section is shown - remembered in
    /// settings.</summary>
    public bool ShowQuickPickPanel
    {
        // Defaults to shown when the setting is missing or stored as null.
        get => _settings.Get<bool?>("VoucherEntry.ShowQuickPick", true) ?? true;
        set
        {
            // Writing the same value is a no-op, so nothing is saved and no change is raised.
            if (ShowQuickPickPanel == value) return;
            // Persists the value and then notifies the two properties derived from it.
            _settings.Set("VoucherEntry.ShowQuickPick", value);
            OnPropertyChanged();
            OnPropertyChanged(nameof(QuickPickPanelVisible));
            OnPropertyChanged(nameof(QuickPickToggleText));
        }
    }

    /// <summary>
    /// Visible only when the quick add area itself is open.
    /// </summary>
    public bool QuickPickPanelVisible => ShowQuickAdd && ShowQuickPickPanel;
    public string QuickPickToggleText => ShowQuickPickPanel ? "Hide quick pick" : "Show quick pick";

    [RelayCommand]
    public void ToggleQuickPickPanel() => ShowQuickPickPanel = !ShowQuickPickPanel;

    /// <summary>Raised after a save when print-after-save is on: (saved id, preview).</summary>
    public event Action<Guid, bool>? RequestAfterSavePrint;

    /// <summary>The print document whose profile the after-save choice drives: the voucher
    /// type's category.</summary>
    private string CurrentPrintDocument()
    {
        // Falls back to the Journal document when no voucher type is selected.
        return PrintProfiles.DocumentFor(SelectedVoucherType?.Category.ToString() ?? "Journal", false);
    }

    private PrintProfile CurrentPrintProfile() =>
        CompanyPrintProfiles.Resolve(_settings, CurrentPrintDocument());

    public string AfterSaveChoice
    {
        // Maps the stored action to a position in AfterSaveChoices: direct print is 1, none is 2,
        // ask is 3, and preview or any other value is 0.
        get => CurrentPrintProfile().AfterSave switch
        {
            AfterSaveAction.PrintDirect => AfterSaveChoices[1],
            AfterSaveAction.None => AfterSaveChoices[2],
            AfterSaveAction.Ask => AfterSaveChoices[3],
            _ => AfterSaveChoices[0],
        };
        set
        {
            // Reverse mapping; a string not found in AfterSaveChoices gives index -1 and falls
            // back to print preview.
            var action = Array.IndexOf(AfterSaveChoices.ToArray(), value) switch
            {
                1 => AfterSaveAction.PrintDirect,
                2 => AfterSaveAction.None,
                3 => AfterSaveAction.Ask,
                _ => AfterSaveAction.PrintPreview,
            };
            var profile = CurrentPrintProfile();
            // Compares against the resolved profile, so picking the value already in effect writes
            // nothing.
            if (profile.AfterSave == action) return;
            // This voucher type's own profile.
            var document = CurrentPrintDocument();
            var own = PrintProfiles.Load(_settings, document);
            // Saves the new action into this document's own profile.
            PrintProfiles.Save(_settings, own with { AfterSave = action });
            // Sales/POS: update the company's template too when it has one.
            if (document is "Sales" or "POS" && CompanyPrintProfiles.For(_settings, document) != null)
                _ = CompanyPrintProfiles.SaveToCompanyAsync(_settings, profile with { AfterSave = action }, ProfileWritePart.All);
            OnPropertyChanged();
        }
    }

    /// <summary>Runs the current print profile's after-save behaviour for the voucher just saved.</summary>
    private void AfterSavePrint(Guid voucherId)
    {
        // Preview and direct print raise the event with true and false; no action does nothing;
        // ask and any other value store the id and open the prompt.
        switch (CurrentPrintProfile().AfterSave)
        {
            case AfterSaveAction.PrintPreview: RequestAfterSavePrint?.Invoke(voucherId, true); break;
            case AfterSaveAction.PrintDirect: RequestAfterSavePrint?.Invoke(voucherId, false); break;
            case AfterSaveAction.None: break;
            default:
                _printPromptVoucherId = voucherId;
                IsPrintPromptOpen = true;
                break;
        }
    }

    [RelayCommand]
    public void PromptPrint(string how)
    {
        // The prompt always closes; "print" and "preview" print, "share" shares, and any other
        // answer just drops the stored id.
        IsPrintPromptOpen = false;
        if (_printPromptVoucherId is { } id && how is "print" or "preview")
            RequestAfterSavePrint?.Invoke(id, how == "preview");
        else if (_printPromptVoucherId is { } shareId && how == "share")
            RequestShare?.Invoke(shareId);
        // Clearing the id means a second answer to the same prompt has no voucher to act on.
        _printPromptVoucherId = null;
    }

    [RelayCommand]
    public void TogglePartyDetails() => ShowPartyDetails = !ShowPartyDetails;
    [RelayCommand]
    public void ToggleDispatch() => ShowDispatch = !ShowDispatch;

    /// <summary>Clears a new voucher and opens a fresh one of the same category; asks first
    /// when something was entered. Does nothing while editing.</summary>
    [RelayCommand]
    public async Task ClearEntryAsync()
    {
        // Clearing is refused while editing a saved voucher.
        if (IsEditMode) return;
        // The category is captured before the reset, so the fresh voucher opens in the same
        // category.
        var cat = SelectedVoucherType?.Category;  // the fresh voucher keeps the same category
        // Confirmation is only asked when data was entered and the window listens for it;
        // otherwise the screen is cleared straight away.
        if (HasEnteredData && RequestDiscardConfirm != null)
        {
            RequestDiscardConfirm("Clear this " + (SelectedVoucherType?.Name ?? "voucher") + "? Everything typed in it will be lost.",
                () => _ = InitializeNewVoucherAsync(cat));
            return;
        }
        await InitializeNewVoucherAsync(cat);
    }

    /// <summary>Fired when there's data to discard - the window asks and runs the action only
    /// on accept.</summary>
    public event Action<string, Action>? RequestDiscardConfirm;

    /// <summary>
    /// Resets the invoice fields that a fresh bill must not inherit, such as party balance,
    /// consignee, dispatch, transport and charges. It also sets ship-to back to the buyer and
    /// collapses both sections.
    /// </summary>
    private void ResetInvoiceExtras()
    {
        BillReference = null;
        DueDate = null;
        PartyBalanceText = null;
        // Clearing the cached balance together with the warning keeps UpdateCreditLimitWarning
        // returning nothing until a new party balance is loaded.
        _partyBalanceDr = null;
        CreditLimitWarning = null;
        BuyerPincode = null;
        BuyerPhone = null;
        ShipToSameAsBuyer = true;
        ConsigneeName = ConsigneeAddress = ConsigneeState = ConsigneeGstin = ConsigneePincode = ConsigneePhone = null;
        DispatchFromState = DispatchFromPincode = DispatchFromAddress = null;
        TransportDocNo = TransporterName = TransporterId = VehicleNumber = VehicleType = TransportMode = null;
        TransportDocDate = null;
        DistanceKm = null;
        Charges.Clear();
        ShowPartyDetails = false;
        ShowDispatch = false;
    }
}
