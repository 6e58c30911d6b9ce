using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Input;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.Core.Tax;
using BranoRel.Application.Features.Ledgers.Commands;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;
using Key = Avalonia.Input.Key;

namespace ElraTro.Desktop.App.ViewModels;

public partial class VoucherEntryViewModel
{
    /// <summary>A reliable snapshot of everything a voucher holds: type, date, party, and all lines.
    /// Compared against the settled baseline to decide whether anything has actually changed.</summary>
    private string ContentSignature()
    {
        // Fields are joined with '|' and line fields with ',', so moving, adding or dropping a
        // field changes every signature and makes the baseline stale until it is re-taken.
        var sb = new StringBuilder();
        sb.Append(SelectedVoucherType?.Id).Append('|')
          .Append(VoucherDate.Date.ToString("yyyyMMdd")).Append('|')
          .Append(SelectedPartyLedger?.Id).Append('|')
          .Append(Narration?.Trim()).Append('|').Append(BillReference?.Trim()).Append('|').Append(ReferenceNumber?.Trim());
        // Lines are appended in collection order, so reordering two lines counts as a change even
        // when their contents match.
        foreach (var it in ItemLines)
        {
            sb.Append("|I")
              .Append(it.StockItemId).Append(',')
              .Append(N(it.Quantity)).Append(',').Append(N(it.FreeQuantity)).Append(',')
              .Append(N(it.Rate)).Append(',').Append(N(it.DiscountPercent)).Append(',')
              .Append(N(it.DiscountValue)).Append(',').Append(N(it.Amount)).Append(',')
              .Append(it.Narration?.Trim());
        }
        // Lines are tagged "I", "L" and "C" so that an item line, a ledger line and a charge with
        // the same values still give different signatures.
        foreach (var l in Lines)
            sb.Append("|L").Append(l.LedgerId).Append(',').Append(l.Side).Append(',')
              .Append(N(l.Amount)).Append(',').Append(l.Narration?.Trim());
        foreach (var c in Charges) sb.Append("|C").Append(c.LedgerId).Append(',').Append(N(c.Amount));
        return sb.ToString();
    }

    /// <summary>
    /// Rounding to four places and formatting with the invariant culture keeps the signature the
    /// same across UI cultures and across trailing-zero differences: 1.50000 and 1.5 both give
    /// "1.5", and 2.00005 gives "2.0001".
    /// </summary>
    private static string N(decimal value) =>
        Math.Round(value, 4, MidpointRounding.AwayFromZero).ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>A keystroke or an add/remove ends the settling window: from here on the voucher
    /// counts as worked on, and Esc asks before discarding it.</summary>
    public void NoteUserInput()
    {
        // Only the first touch takes the baseline, and nothing is taken while a voucher is
        // loading, so values filled in by the load are never counted as user work.
        if (_userTouched || IsLoading) return;
        _userTouched = true;
        // The baseline is the content at the first touch, so later edits compare against it and
        // undoing them back to this state reads as unchanged.
        _cleanSignature = ContentSignature();
    }

    /// <summary>Re-takes the baseline. Posted at background priority so the UI's own follow-on
    /// updates settle first and get absorbed into the new baseline.</summary>
    private void MarkClean() =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() => _cleanSignature = ContentSignature(),
            Avalonia.Threading.DispatcherPriority.Background);

    // ---------- UNSAVED-CHANGES EXIT ----------

    /// <summary>True when the voucher carries real data that would be lost on exit.</summary>
    public bool HasUnsavedChanges => !IsClosing && HasEnteredData;
    public void DiscardChanges() { IsExitConfirmOpen = false; IsClosing = true; }
    public string UnsavedChangesText => IsEditMode
        ? $"Your changes to {SelectedVoucherType?.Name ?? "the voucher"} {VoucherNumber} are not saved. Leave without saving them?"
        : $"The {SelectedVoucherType?.Name ?? "voucher"} you are entering is not saved. Leave it and lose what you typed? (Esc keeps it open.)";

    /// <summary>The exit confirmation reads the question again each time it opens: the voucher type
    /// and number it names may have changed since the screen was drawn.</summary>
    partial void OnIsExitConfirmOpenChanged(bool value) => OnPropertyChanged(nameof(UnsavedChangesText));

    // No lookup to return to: leaving closes the voucher window (DiscardChanges above).
    public bool ReturnAfterDiscard => false;

    public bool HasEnteredData
    {
        get
        {
            // Before any keystroke or add/remove, nothing counts as entered, whatever the fields
            // hold.
            if (!_userTouched) return false;
            // A null baseline never compares equal, so a voucher with no baseline is never at
            // baseline.
            bool atBaseline = _cleanSignature is not null && ContentSignature() == _cleanSignature;
            if (IsEditMode)
                // A loaded voucher counts as changed only when it has moved off its baseline.
                return _cleanSignature is not null && !atBaseline;
            // A new voucher that is back at its baseline is treated as empty even if it holds
            // values.
            if (atBaseline) return false;
            // The totals are checked first because any positive total already means real data.
            if (GrandTotal > 0 || ItemsSubtotal > 0 || SingleAccountTotal > 0 || TotalDebit > 0) return true;
            // Any filled item line counts - a blank trailing row (always present) doesn't.
            if (ItemLines.Any(l => l.StockItemId != Guid.Empty || l.Quantity > 0 || l.Rate > 0 || l.Amount > 0
                                   || !string.IsNullOrWhiteSpace(l.StockItemName))) return true;
            // A ledger line counts once it has a ledger picked or a positive amount.
            if (Lines.Any(l => l.LedgerId != Guid.Empty || l.Amount > 0)) return true;
            if (Charges.Any(c => c.LedgerId != Guid.Empty || c.Amount > 0)) return true;
            if (!string.IsNullOrWhiteSpace(Narration)) return true;
            if (!string.IsNullOrWhiteSpace(BillReference)) return true;
            if (!string.IsNullOrWhiteSpace(ReferenceNumber)) return true;
            return false;
        }
    }

    /// <summary>Cancel — only asks when there's something to lose.</summary>
    [RelayCommand]
    public void Cancel()
    {
        // With nothing to lose, the window closes straight away without a prompt.
        if (HasEnteredData) { IsExitConfirmOpen = true; return; }
        ForceCancel();
    }

    /// <summary>Keep working — just closes the prompt.</summary>
    [RelayCommand]
    public void DismissExitConfirm() => IsExitConfirmOpen = false;

    /// <summary>Lose the changes and leave.</summary>
    [RelayCommand]
    public void ConfirmExit()
    {
        IsExitConfirmOpen = false;
        ForceCancel();
    }

    /// <summary>Close without asking — used after a save.</summary>
    public void ForceCancel()
    {
        // IsClosing is set before RequestClose so HasUnsavedChanges already reads false while the
        // window handles the close request.
        IsClosing = true;
        RequestClose?.Invoke();
    }

    // ---------- Print ----------

    [RelayCommand]
    public void PrintCurrentVoucher()
    {
        // SavedCopyRefusal returns null only when printing may go ahead. In that case
        // EditingVoucherId is taken to hold a value.
        var blocked = SavedCopyRefusal("print");
        if (blocked is not null) { StatusMessage = blocked; RequestNotification?.Invoke("Not saved", blocked, true); return; }
        RequestPrint?.Invoke(EditingVoucherId!.Value);
    }

    // ---------- Category switching ----------

    [RelayCommand]
    public async Task SwitchCategory(string categoryName)
    {
        // Switching category is refused while editing a saved voucher, and unknown category names
        // are ignored without a message.
        if (IsEditMode || !Enum.TryParse<VoucherCategory>(categoryName, out var category)) return;
        var exists = VoucherTypes.Any(v => v.Category == category);
        if (!exists)
        {
            ErrorMessage = $"No {category} voucher type exists. Create one under Masters > Voucher Types.";
            return;
        }
        ErrorMessage = null;
        // The id is null here, so the switch starts a new voucher of the chosen category.
        await InitializeNewVoucherAsync(category, null);
    }

    // ---------- Keyboard ----------

    /// <summary>Global voucher-screen keys. Open prompts and panels get the keys first.</summary>
    public bool HandleKey(Key key, KeyModifiers modifiers, bool inTextInput)
    {
        // Any navigation or typing marks the voucher as worked on - and Esc then confirms
        // before discarding (see HasEnteredData).
        NoteUserInput();
        // Exit confirmation takes every key while it's up — Esc keeps working, Enter confirms.
        if (IsExitConfirmOpen)
        {
            // While the exit prompt is open, Esc keeps the voucher and Enter leaves without
            // saving.
            if (key == Key.Escape) { DismissExitConfirm(); return true; }
            if (key == Key.Enter) { ConfirmExit(); return true; }
            return true; // eat everything else while deciding
        }
        // Key.F1 to Key.F24 are contiguous in the Key enum, so this range check matches the
        // function keys only.
        bool navKey = key is >= Key.F1 and <= Key.F24; // function keys
        if (IsEditApprovalOpen)
        {
            if (EditApproval.HandleKey(key)) return true;
            // Keys the open panel doesn't use are swallowed only if they are function keys; other
            // keys pass through to the focused control.
            return navKey;
        }
        if (IsComplianceOpen)
        {
            if (Compliance.HandleKey(key)) return true;
            return navKey;
        }
        // The tender: Esc closes it, Enter / F4 / F12 / Ctrl+P settle.
        if (IsTenderOpen)
        {
            if (key == Key.Escape) { CloseTender(); return true; }
            // Enter settles only with no modifier held, so Shift+Enter and similar combinations
            // reach the tender's fields.
            if (key == Key.Enter && modifiers == KeyModifiers.None) { ConfirmTender(); return true; }
            if (key == Key.F4 || key == Key.F12 || (key == Key.P && modifiers == KeyModifiers.Control))
            {
                ConfirmTender(); return true;
            }
            return navKey;
        }
        if (IsTodaysBillsOpen)
        {
            if (BillList.HandleKey(key, inTextInput)) return true;
            return navKey;
        }
        // Held bills: Esc closes, Enter recalls the top one.
        if (IsHeldBillsOpen)
        {
            if (key == Key.Escape) { IsHeldBillsOpen = false; return true; }
            // Enter recalls HeldBills[0], the newest bill, because holding always inserts at the
            // front.
            if (key == Key.Enter && IsHeldBillsOpen && HeldBills.Count > 0) { ResumeHeldBill(HeldBills[0]); return true; }
            return navKey;
        }
        // The modifiers must match exactly, so Ctrl+Shift+S is not read as Ctrl+S.
        bool ctrl = modifiers == KeyModifiers.Control;
        bool alt = modifiers == KeyModifiers.Alt;
        // The save runs without being awaited so key handling returns at once; its outcome is
        // reported by the save itself.
        if (ctrl && key == Key.S) { _ = SaveAsync(); return true; }
        // Alt+C is reported as handled only in edit mode, so otherwise the key passes on to the
        // parent.
        if (alt && key == Key.C) { if (IsEditMode) CopyAsNew(); return IsEditMode; }
        if (alt && key == Key.W) { ShareCurrentVoucher(); return true; }
        if (ctrl && key == Key.P && IsEditMode) { PrintCurrentVoucher(); return true; }
        if (alt && key == Key.A)
        {
            if (IsItemInvoiceMode) AddItemLine(); else AddLine();
            return true;
        }
        if (alt && key == Key.Z) { OpenStockQueryForCurrentItem(); return true; }
        if (alt && key == Key.B && ShowReturnFromBill) { ReturnFromBill(); return true; }
        if (ctrl && key == Key.L) { OpenLastBill(); return true; }
        if (ctrl && key == Key.R && IsAccountedInvoice) { OpenTodaysBills(); return true; }
        if (alt && key == Key.I && IsItemInvoiceMode) { SpotCreate("item"); return true; }
        if (modifiers != KeyModifiers.None) return false;                           // keep Alt/Shift/etc. for the parent

        // F2 / F3 step the selected (or last) line's quantity up / down.
        if (key == Key.F2)
        {
            var alterLine = SelectedItemLine ?? ItemLines.LastOrDefault();
            // F2 and F3 act on the selected line, or the last line when none is selected, and that
            // is often the blank trailing row.
            if (alterLine is not null) { alterLine.Quantity += 1m; return true; }
        }
        if (key == Key.F3)
        {
            var alterLine = SelectedItemLine ?? ItemLines.LastOrDefault();
            // F3 never takes quantity below 1. At 1 or less the key is not handled here and falls
            // through to the switch below.
            if (alterLine is not null && alterLine.Quantity > 1m) { alterLine.Quantity -= 1m; return true; }
        }

        switch (key)
        {
            case Key.F6: // hold the bill
                if (IsAccountedInvoice) HoldCurrentBill();
                return true;
            case Key.F4: // tender, or save a tender bill being edited
                if (IsTenderAvailable) { OpenTender(); return true; }
                if (IsTenderBillInEdit) _ = SaveAsync();
                return true;
            case Key.F7: // tender
                if (IsTenderAvailable || CanReceiveInEdit) OpenTender();
                return true;
            case Key.F8: // recall held bills
                if (IsAccountedInvoice) OpenHeldBills();
                return true;
            // F5 and F9 are claimed and do nothing here, so they don't reach other handlers.
            case Key.F5:
            case Key.F9:
                return true;
            case Key.Escape:   // Esc = cancel/close
                Cancel();
                return true;
            default:
                return false;
        }
    }

    // ---------- PARTY TYPE + PURCHASE ACCOUNT DEFAULTS ----------

    /// <summary>GST ledgers valid as the bill-level tax for the current voucher type's bill
    /// side.</summary>
    private List<LedgerDto> TaxForSide(IEnumerable<LedgerDto> ledgers)
        => GstLedgerRules.ForBillSide(ledgers, l => l.Name, IsPurchaseSide);

    // Process-lifetime record of first-open defaults already attempted (see
    // EnsureInvoiceDefaultsAsync): only the first open of a company/class combination creates them.
    internal static readonly HashSet<string> DefaultsAsked = [];
    /// <summary>
    /// FirstAsk takes the lock so that two voucher screens opening at once cannot both create the
    /// same defaults.
    /// </summary>
    internal static readonly object DefaultsAskedLock = new();

    private static bool FirstAsk(string key)
    {
        lock (DefaultsAskedLock)
            return DefaultsAsked.Add(key);
    }

    /// <summary>First-open setup for an item invoice on a fresh company: creates the default
    /// purchase or sales account and the GST ledgers, once per company per session.</summary>
    private async Task EnsureInvoiceDefaultsAsync()
    {
        if (!IsAccountedInvoice || IsEditMode || SelectedVoucherType == null || !_mastersReady) return;
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty) return;
        var purchase = SelectedVoucherType.Category is VoucherCategory.Purchase or VoucherCategory.DebitNote;
        var created = new List<LedgerDto>();
        try
        {
            // The key holds the company id and the account kind, so sales and purchase defaults
            // are each tried once per company in a process, even if that try fails.
            if (ItemLedgerChoices.Count == 0 && FirstAsk($"{companyId}:{(purchase ? "purchase" : "sales")}-account"))
                created.Add(purchase
                    ? await _client.Ledgers.EnsurePurchaseAccountAsync(companyId)
                    : await _client.Ledgers.EnsureSalesAccountAsync(companyId));
            if (GstLedgerRules.Incomplete(TaxLedgerChoices.Select(l => l.Name))
                && FirstAsk($"{companyId}:gst"))
                created.AddRange((await _client.Ledgers.EnsureGstLedgersAsync(companyId)).Created);
        }
        catch { /* best-effort */ }
        // The company is checked again after the awaits. If it has changed, the created ledgers
        // belong to another company and are not added to this screen.
        if (created.Count == 0 || GetCompanyId() != companyId) return;  // nothing was made, or the screen has moved on
        foreach (var l in created)
        {
            // AddOnce skips a ledger already in the list, which matters when the server returns
            // one that was already loaded.
            AddOnce(Ledgers, l);
            if (InGroup(l, new[] { "Duties & Taxes" }))
            { AddOnce(TaxLedgerChoices, l); AddOnce(ChargeLedgerChoices, l); }
            if (InGroup(l, ItemLedgerGroups()))
                AddOnce(ItemLedgerChoices, l);
        }
        // The caches are cleared before the auto-picks below so those picks see the new ledgers.
        InvalidateMasterCaches();
        if (_itemLedger == null && ItemLedgerChoices.Count > 0 && !IsInventoryOnlyMode)
        { _itemLedger = ItemLedgerChoices[0]; OnPropertyChanged(nameof(ItemLedger)); }
        AutoPickTaxLedger();
        SyncItemLinesToLedgerLines();
        RefreshSetupWarning();
    }

    // ---------- HOLD / RECALL ----------

    /// <summary>True when a held bill is waiting.</summary>
    public bool HasHeldBills => HeldBills.Count > 0;
    /// <summary>The opener's caption shows how many bills are held.</summary>
    public string HeldBillsCaption => HeldBills.Count == 0 ? "↩ Recall · F8" : $"↩ Recall ({HeldBills.Count}) · F8";

    private List<HeldBill> ReadHeldBills()
    {
        try
        {
            // The key comes from HeldBillsKey(), which sets what the held list is tied to.
            var json = _settings.Get<string?>(HeldBillsKey(), null);
            if (!string.IsNullOrWhiteSpace(json))
                return System.Text.Json.JsonSerializer.Deserialize<List<HeldBill>>(json) ?? [];
        }
        catch { /* a bad row shouldn't break the next bill */ }
        // A missing, blank or unreadable entry all give an empty list, so bad stored data loses
        // the held bills instead of blocking the screen.
        return [];
    }
    private void WriteHeldBills(List<HeldBill> bills)
    {
        try { _settings.Set(HeldBillsKey(), System.Text.Json.JsonSerializer.Serialize(bills)); } catch { /* best-effort */ }
        // The on-screen list is replaced even if saving to settings failed, so the screen can show
        // bills that were not stored.
        HeldBills.Clear();
        foreach (var b in bills) HeldBills.Add(b);
        OnPropertyChanged(nameof(HasHeldBills));
        OnPropertyChanged(nameof(HeldBillsCaption));
    }
    private void LoadHeldBills()
    {
        // Held bills are an item-invoice feature only.
        if (!IsItemInvoiceMode || IsInventoryOnlyMode || SelectedVoucherType == null)
        { HeldBills.Clear(); OnPropertyChanged(nameof(HasHeldBills)); OnPropertyChanged(nameof(HeldBillsCaption)); return; }
        HeldBills.Clear();
        foreach (var b in ReadHeldBills()) HeldBills.Add(b);
        OnPropertyChanged(nameof(HasHeldBills));
        OnPropertyChanged(nameof(HeldBillsCaption));
    }

    /// <summary>A bill only exists once it has at least one product line.</summary>
    private bool BillHasItems => ItemLines.Any(i => i.StockItemId != Guid.Empty);

    /// <summary>Holds the current bill if it has anything in it; returns whether it did.</summary>
    private bool HoldCurrentBillIfNotEmpty()
    {
        // Only lines with a stock item are held; blank rows and lines with just a name or amount
        // are dropped.
        var items = ItemLines.Where(i => i.StockItemId != Guid.Empty).ToList();
        if (items.Count == 0) return false;
        // For example, a cash party with 3 items gives the label "Cash · 3 items".
        var label = $"{SelectedPartyLedger?.Name ?? "No party selected"} · {items.Count} item{(items.Count == 1 ? "" : "s")}";
        // A discount is stored only when it was typed as a value; otherwise 0 is stored and the
        // percent rebuilds it on recall.
        var bill = new HeldBill(Guid.NewGuid(), DateTimeOffset.Now, label, SelectedVoucherType!.Id,
            SelectedPartyLedger?.Id, ItemLedger?.Id, TaxLedger?.Id, Narration, ReferenceNumber, BillReference,
            items.Select(i => new HeldBillItem(i.StockItemId, i.Quantity, i.Rate, i.DiscountPercent, i.FreeQuantity,
                i.DiscountTypedAsValue ? i.DiscountValue : 0m, i.IsInward, i.UseAlternateUnit)).ToList());
        var bills = ReadHeldBills();
        // The newest bill goes first. Once the list is over MaxHeldBills, the oldest bills are
        // dropped without a warning.
        bills.Insert(0, bill);
        while (bills.Count > MaxHeldBills) bills.RemoveAt(bills.Count - 1);
        WriteHeldBills(bills);
        return true;
    }

    /// <summary>Blanks the entry form for the next bill without touching the held one.</summary>
    private void ClearBillForNext()
    {
        // Sync is suspended while fields are cleared one by one, so ledger lines are rebuilt once
        // afterwards and not on every change.
        _suspendSync = true;
        try
        {
            // BillReference is not cleared here, unless ResetInvoiceExtras clears it.
            ItemLines.Clear();
            SelectedPartyLedger = null;
            Narration = null;
            ReferenceNumber = null;
            ResetInvoiceExtras();   // a new bill starts clean
            ErrorMessage = null;
        }
        finally { _suspendSync = false; }
        // The party is cleared above so that SelectDefaultParty, which leaves a chosen party
        // alone, applies the cash default.
        SelectDefaultParty();
        AppendItemLine();   // fresh blank row, exactly like opening a new invoice
        SyncItemLinesToLedgerLines();
        RecalculateTotals();
    }

    /// <summary>A new bill defaults to a cash party: the first Cash-in-Hand ledger, else any
    /// ledger named Cash.</summary>
    private void SelectDefaultParty()
    {
        // Defaults only dress an empty shell — a voucher with a party picked must never be
        // overwritten.
        if (SelectedPartyLedger is not null || IsEditMode || SelectedVoucherType?.Category is VoucherCategory.Journal or VoucherCategory.Contra)
            return;
        // A Cash-in-Hand group ledger is preferred; the name match is case-insensitive and takes
        // the first match in list order.
        SelectedPartyLedger = PartyChoices.FirstOrDefault(p => InGroup(p, new[] { "Cash-in-Hand" }))
            ?? PartyChoices.FirstOrDefault(p => p.Name.Contains("Cash", StringComparison.OrdinalIgnoreCase));
    }

    [RelayCommand]
    public void HoldCurrentBill()
    {
        if (!IsItemInvoiceMode || IsInventoryOnlyMode || SelectedVoucherType == null) return;
        // Edit mode is refused because a hold clears the form, which would throw away the loaded
        // voucher.
        if (IsEditMode) { StatusMessage = "Hold is for new bills - save or cancel this change first."; return; }
        if (!HoldCurrentBillIfNotEmpty())
        { StatusMessage = "Nothing to hold yet - add an item first."; return; }
        ClearBillForNext();
        StatusMessage = "Bill put on hold. A new bill is ready - bring it back with Recall (F8).";
    }

    /// <summary>Holds whatever is on the current bill and opens a blank one.</summary>
    [RelayCommand]
    public void StartNewBill()
    {
        if (!IsItemInvoiceMode || IsInventoryOnlyMode || SelectedVoucherType == null || IsEditMode) return;
        bool held = HoldCurrentBillIfNotEmpty();
        ClearBillForNext();
        StatusMessage = held ? "Previous bill put on hold (Recall brings it back). New bill ready." : "New bill ready.";
    }

    /// <summary>Brings a held bill back onto the form; the bill on screen, if any, takes its
    /// place on hold.</summary>
    [RelayCommand]
    public void ResumeHeldBill(HeldBill bill)
    {
        if (bill is null) return;
        IsHeldBillsOpen = false;
        if (IsEditMode) { StatusMessage = "Recall works on a new bill - save or cancel this change first."; return; }
        // The recalled bill is removed from storage before the current bill is held, so the new
        // hold does not push it out past MaxHeldBills.
        WriteHeldBills(ReadHeldBills().Where(b => b.Id != bill.Id).ToList());
        // Whatever is on screen goes on hold in the recalled bill's place. If the form has no
        // stock item lines, nothing is held.
        HoldCurrentBillIfNotEmpty();
        _suspendSync = true;
        try
        {
            // The voucher type is switched before lines are rebuilt. If the type no longer exists,
            // the current type stays.
            if (bill.VoucherTypeId != SelectedVoucherType?.Id)
            {
                var type = VoucherTypes.FirstOrDefault(v => v.Id == bill.VoucherTypeId);
                if (type is not null) SelectedVoucherType = type;
            }
            ItemLines.Clear();
            var party = Ledgers.FirstOrDefault(l => bill.PartyLedgerId.HasValue && l.Id == bill.PartyLedgerId.Value);
            // A party that no longer exists is skipped, and the cash default is applied after the
            // loop.
            if (party is not null) SelectParty(party); else SelectedPartyLedger = null;
            Narration = bill.Narration;
            ReferenceNumber = bill.Reference;
            BillReference = bill.BillReference;
            if (bill.ItemLedgerId is Guid itemLedgerId)
                ItemLedger = Ledgers.FirstOrDefault(l => l.Id == itemLedgerId);
            if (bill.TaxLedgerId is Guid taxLedgerId)
                TaxLedger = Ledgers.FirstOrDefault(l => l.Id == taxLedgerId);
            foreach (var held in bill.Items)
            {
                var stock = StockItems.FirstOrDefault(s => s.Id == held.StockItemId);
                // Stock items that no longer exist are left out here and counted again below for
                // the status message.
                if (stock is null) continue;   // the item no longer exists
                var line = new VoucherItemLineModel
                {
                    StockItemId = held.StockItemId,
                    StockItemName = stock.Name ?? string.Empty,
                    // The item is set before the unit, as its setter restarts the line in the main unit.
                    StockItem = stock,
                    UseAlternateUnit = held.UseAlternateUnit,
                    GstRatePercent = stock?.GstRatePercent ?? 0m,
                    Quantity = held.Quantity,
                    DiscountPercent = held.DiscountPercent,
                    FreeQuantity = held.FreeQuantity,
                    Rate = held.Rate,
                    IsInward = held.IsInward,
                };
                // A stored value of 0 means the discount came from the percent, so DiscountValue
                // is only set when a value was typed.
                if (held.DiscountValue > 0) line.DiscountValue = held.DiscountValue;
                // Each line is tracked before it is added, so its edits are seen the same way as
                // lines entered by hand.
                TrackItemLine(line);
                ItemLines.Add(line);
            }
        }
        finally { _suspendSync = false; }
        SelectDefaultParty();
        var missing = bill.Items.Count(h => StockItems.All(s => s.Id != h.StockItemId));
        // Keeps at least one row on screen when every held item was missing.
        if (ItemLines.Count == 0) AppendItemLine();
        SyncItemLinesToLedgerLines();
        RecalculateTotals();
        StatusMessage = "Recalled held bill: " + bill.Label
            + (missing > 0 ? $" ({missing} item(s) no longer exist and were left out)" : string.Empty);
    }
}
