/*
 * Manages the voucher's ledger lines, stock item lines and quick-add item search. Ledger lines are
 * added with a side chosen to balance the entry and removed down to a minimum count, and totals
 * are recalculated each time. Item lines arrive from a barcode or search box, a suggestion list,
 * quick-pick tiles, or blank rows, and most of these paths end in AddScannedProduct or
 * AppendItemLine. New lines are subscribed through TrackItemLine before being added, so later
 * edits refresh stock hints, manufacturing totals and the ledger lines built from the item lines.
 * StockItems is the shared lookup that every search, default and hint reads.
 */
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Core;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

public partial class VoucherEntryViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ISpotAlterHost
{
    [RelayCommand]
    private void ToggleAccounting()
    {
        AccountingExpanded = !AccountingExpanded;
    }

    private void UpdateLedgerGridVisibility()
    {
        // Precedence: when the accounting section can be toggled, the toggle alone decides. In
        // edit mode the grid shows unless the voucher is inventory-only. Otherwise single-account
        // vouchers hide it, and item invoices show it only when they are inventory-only.
        ShowLedgerGrid =
            CanToggleAccounting ? AccountingExpanded
            : IsEditMode ? !IsInventoryOnlyMode
            : (!IsSingleAccountMode && (!IsItemInvoiceMode || IsInventoryOnlyMode));

        // CanToggleAccounting and AccountingToggleText are raised here so the toggle button
        // refreshes together with the grid.
        OnPropertyChanged(nameof(CanToggleAccounting));
        OnPropertyChanged(nameof(AccountingToggleText));
    }

    /// <summary>
    /// Only a reversing journal sends an applicable date, and the time of day is dropped. Every
    /// other voucher sends null even when ApplicableDate is set.
    /// </summary>
    private DateOnly? ApplicableDateForSave =>
        IsReversingJournal && ApplicableDate is { } d ? DateOnly.FromDateTime(d.Date) : null;

    public bool IsAccountedInvoice => IsItemInvoiceMode && !IsInventoryOnlyMode;

    /// <summary>
    /// A server-supplied preview wins. Otherwise the pattern is built from the numbering settings:
    /// for example, prefix "INV/" with width 0 and zero-fill gives "INV/####" because width falls
    /// back to 4, and without zero-fill it gives "INV/#".
    /// </summary>
    private static string NumberPreview(VoucherTypeDto t)
    {
        if (!string.IsNullOrWhiteSpace(t.PreviewNextNumber)) return t.PreviewNextNumber!;
        var width = t.NumberWidth > 0 ? t.NumberWidth : 4;
        var hashes = t.FillWithZero ? new string('#', width) : "#";
        return t.Prefix + hashes + t.Suffix;
    }

    private void ApplyDefaultLedger(VoucherTypeDto type)
    {
        // Edit mode loads the saved voucher itself - never override it with defaults.
        if (IsEditMode) return;

        // The default ledger only applies when its id is found in the loaded Ledgers. Setting the
        // backing field and then raising the notification updates bindings without going through
        // the property setter.
        if (type.DefaultLedgerId is { } id
            && Ledgers.FirstOrDefault(l => l.Id == id) is { } ledger)
        {
            if (IsSingleAccountMode)
            {
                _accountLedger = ledger;
                OnPropertyChanged(nameof(AccountLedger));
            }
            else if (IsItemInvoiceMode && !IsInventoryOnlyMode)
            {
                _itemLedger = ledger;
                OnPropertyChanged(nameof(ItemLedger));
            }
        }
        else if (IsItemInvoiceMode && !IsInventoryOnlyMode && _itemLedger is null
                 && ItemLedgerChoices.Count > 0)
        {
            // Sales/Purchase no longer pick an "item ledger" up front (items are
            // added to the separate item-lines grid below), so default it to the
            // first sales/purchase ledger when none is saved on the voucher type.
            _itemLedger = ItemLedgerChoices[0];
            OnPropertyChanged(nameof(ItemLedger));
        }
    }

    /// <summary>
    /// Contra vouchers are limited to cash/bank ledgers, but only when some are loaded. If none are
    /// loaded, the full ledger list is offered.
    /// </summary>
    private IEnumerable<LedgerDto> ParticularChoices()
        => SelectedVoucherType?.Category == VoucherCategory.Contra && CashBankLedgers.Count > 0
            ? (IEnumerable<LedgerDto>)CashBankLedgers
            : Ledgers;

    [RelayCommand]
    public void AddLine() => AddLine(IsSingleAccountMode
        ? ParticularsSide
        : (Lines.Count > 0 && TotalDebit > TotalCredit ? BalanceType.Credit : BalanceType.Debit));

    /// <summary>Add a ledger line on an explicit side.</summary>
    public void AddLine(BalanceType side)
    {
        var line = new VoucherLineModel { Side = side, Amount = 0 };
        // Only single-account lines get a per-line choice list, filtered for contra vouchers.
        if (IsSingleAccountMode) line.LedgerChoices = ParticularChoices();
        Lines.Add(line);
        RecalculateTotals();
    }

    [RelayCommand]
    public void RemoveLine(VoucherLineModel? line)
    {
        if (line is null) return;
        // Single-account vouchers keep at least one line and other modes keep two. So with two
        // lines in double-entry mode the removal is ignored, while inventory-only mode allows
        // removing any line.
        var min = IsSingleAccountMode ? 1 : 2;
        if (Lines.Count > min || IsInventoryOnlyMode) { Lines.Remove(line); RecalculateTotals(); }
    }

    /// <summary>
    /// Rebuilds the tile list from scratch for the selected group. Favorites fall back to the first
    /// 15 items when none are flagged. "ALL" and a group id cap at 30, and any other value shows
    /// 15.
    /// </summary>
    public void RefreshQuickItems()
    {
        QuickItems.Clear();

        IEnumerable<StockItemDto> source;
        if (SelectedQuickItemGroup == "FAVORITES")
        {
            var favorites = StockItems.Where(i => i.IsFavorite).ToList();
            source = favorites.Count > 0 ? favorites : StockItems.Take(15);
        }
        else if (SelectedQuickItemGroup == "ALL")
        {
            source = StockItems.Take(30);
        }
        else if (Guid.TryParse(SelectedQuickItemGroup, out var groupId))
        {
            source = StockItems.Where(i => i.ItemGroupId == groupId).Take(30);
        }
        else
        {
            source = StockItems.Take(15);
        }

        foreach (var item in source)
            QuickItems.Add(item);

        // The count properties are raised after every rebuild because StockItems may have changed
        // since they were last read.
        OnPropertyChanged(nameof(FavoriteItemsCount));
        OnPropertyChanged(nameof(AllItemsCount));
    }

    [RelayCommand]
    public void SelectQuickItemGroup(string? groupId)
    {
        // Null or blank input resets to favorites, so the selected group is never left empty.
        SelectedQuickItemGroup = string.IsNullOrWhiteSpace(groupId) ? "FAVORITES" : groupId!;
    }

    [RelayCommand]
    public void ClearQuickSuggestions()
    {
        QuickSuggestions.Clear();
        HasQuickSuggestions = false;
        SelectedQuickSuggestion = null;
    }

    [RelayCommand]
    public void SelectNextQuickSuggestion()
    {
        if (QuickSuggestions.Count == 0) return;
        // With nothing selected the index starts at -1, so the first press highlights item 0. The
        // last item stays selected when the end is reached.
        var currentIndex = SelectedQuickSuggestion is not null ? QuickSuggestions.IndexOf(SelectedQuickSuggestion) : -1;
        if (currentIndex < QuickSuggestions.Count - 1)
            SelectedQuickSuggestion = QuickSuggestions[currentIndex + 1];
    }

    [RelayCommand]
    public void SelectPreviousQuickSuggestion()
    {
        if (QuickSuggestions.Count == 0) return;
        // Starting at 0 when nothing is selected means the first press does nothing, and the
        // selection stops at the first item.
        var currentIndex = SelectedQuickSuggestion is not null ? QuickSuggestions.IndexOf(SelectedQuickSuggestion) : 0;
        if (currentIndex > 0)
            SelectedQuickSuggestion = QuickSuggestions[currentIndex - 1];
    }

    [RelayCommand]
    public void PickQuickSuggestion(StockItemDto? item)
    {
        var target = item ?? SelectedQuickSuggestion;
        if (target is null) return;
        // A scan quantity of zero or less is treated as 1.
        var qty = Math.Max(1, QuickItemScanQty);
        AddScannedProduct(target, qty);
        // Clears the search box, quantity and suggestions so the next scan starts fresh.
        QuickItemSearchText = string.Empty;
        QuickItemScanQty = 1;
        ClearQuickSuggestions();
        QuickAddMessage = $"✓ Added {qty} {target.UnitSymbol ?? ""} {target.Name} to bill.";
        QuickAddIsError = false;
    }

    [RelayCommand]
    public void BrowseQuickItems()
    {
        QuickSuggestions.Clear();
        // Only active items are listed, sorted by name ignoring case and capped at 200.
        foreach (var item in StockItems.Where(i => i.IsActive).OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).Take(200))
            QuickSuggestions.Add(item);
        HasQuickSuggestions = QuickSuggestions.Count > 0;
        SelectedQuickSuggestion = QuickSuggestions.FirstOrDefault();
        if (!HasQuickSuggestions)
        {
            QuickAddMessage = "⚠ No items yet - create one with Alt+I.";
            QuickAddIsError = true;
        }
    }

    [RelayCommand]
    public void QuickAddItem()
    {
        var query = QuickItemSearchText?.Trim();
        if (string.IsNullOrWhiteSpace(query))
        {
            // With no search text, Add takes the highlighted suggestion or opens the browse list.
            if (HasQuickSuggestions && SelectedQuickSuggestion is not null)
                PickQuickSuggestion(SelectedQuickSuggestion);
            else
                BrowseQuickItems();
            return;
        }

        var qty = Math.Max(1, QuickItemScanQty);
        // A "qty*code" prefix sets the quantity. For example, "3*ABC12" adds 3 of ABC12. A star in
        // the first or last position, or a non-positive number, leaves the text as the query and
        // keeps QuickItemScanQty.
        var starIndex = query.IndexOf('*');
        if (starIndex > 0
            && int.TryParse(query[..starIndex].Trim(), out var parsedQty)
            && parsedQty > 0
            && starIndex < query.Length - 1)
        {
            qty = parsedQty;
            query = query[(starIndex + 1)..].Trim();
        }

        // Lookup order: exact barcode, exact part number, the highlighted suggestion, exact alias,
        // exact name, then the first name containing the text. Comparisons ignore case, so an
        // exact scan code always beats the highlighted suggestion.
        var found = StockItems.FirstOrDefault(i => string.Equals(i.Barcode, query, StringComparison.OrdinalIgnoreCase))
                 ?? StockItems.FirstOrDefault(i => string.Equals(i.PartNumber, query, StringComparison.OrdinalIgnoreCase));
        if (found is null && HasQuickSuggestions && SelectedQuickSuggestion is not null)
            found = SelectedQuickSuggestion;
        found ??= StockItems.FirstOrDefault(i => i.Aliases is not null && i.Aliases.Any(a => string.Equals(a, query, StringComparison.OrdinalIgnoreCase)))
               ?? StockItems.FirstOrDefault(i => string.Equals(i.Name, query, StringComparison.OrdinalIgnoreCase))
               ?? StockItems.FirstOrDefault(i => i.Name.Contains(query, StringComparison.OrdinalIgnoreCase));

        if (found is not null)
        {
            AddScannedProduct(found, qty);
            QuickItemSearchText = string.Empty;
            QuickItemScanQty = 1;
            ClearQuickSuggestions();
            QuickAddMessage = $"✓ Added {qty} {found.UnitSymbol ?? ""} {found.Name} to bill.";
            QuickAddIsError = false;
        }
        else
        {
            // On a miss, the search text and quantity are left in place so the user can correct
            // them.
            QuickAddMessage = $"⚠ No item found matching \"{query}\"";
            QuickAddIsError = true;
        }
    }

    [RelayCommand]
    public void QuickPickItem(StockItemDto? item)
    {
        if (item is null) return;
        // Tile clicks always add exactly one unit and leave the search box untouched.
        AddScannedProduct(item, 1);
        QuickAddMessage = $"✓ Added 1 {item.UnitSymbol ?? ""} {item.Name} to bill.";
        QuickAddIsError = false;
    }

    public void AddScannedProduct(StockItemDto item, int qty = 1)
    {
        // A quantity of zero or less is treated as 1.
        if (qty <= 0) qty = 1;

        // Start from the item's rate for this voucher, falling back to the
        // purchase cost / opening rate so it's never suggested as a free line.
        var rate = StartingRate(item);
        // If StartingRate gives zero or less, the rate falls back to the purchase rate, then the
        // opening stock rate. The line can still end up at zero if all three are zero.
        if (rate <= 0) rate = item.PurchaseRate > 0 ? item.PurchaseRate : item.OpeningStockRate;

        // Inward on the vouchers that bring stock in.
        var isPurchaseSide = SelectedVoucherType?.Category is
            VoucherCategory.Purchase or VoucherCategory.DebitNote or VoucherCategory.ReceiptNote
            or VoucherCategory.StockJournal or VoucherCategory.PhysicalStock or VoucherCategory.MaterialIn
            or VoucherCategory.JobWorkIn;

        // Reuse a pristine first line rather than always growing the list.
        if (ItemLines.Count == 1 && ItemLines[0].StockItemId == Guid.Empty)
        {
            var first = ItemLines[0];
            // If this line is tracked, setting StockItemId triggers its handler, which sets its
            // own rate and quantity. The assignments after it run later, so the scanned quantity
            // and fallback rate are the values that stay.
            first.StockItemId = item.Id;
            first.StockItem = item;
            first.StockItemName = item.Name;
            first.Quantity = qty;
            first.Rate = rate;
            first.GstRatePercent = item.GstRatePercent ?? 0;
            first.IsInward = isPurchaseSide;
            RefreshLineHints(first);
            SyncItemLinesToLedgerLines();
            return;
        }

        // Same product scanned again -> bump its quantity instead of a duplicate row.
        var existing = ItemLines.FirstOrDefault(i => i.StockItemId == item.Id);
        if (existing is not null)
        {
            existing.Quantity += qty;
            RefreshLineHints(existing);
            SyncItemLinesToLedgerLines();
            return;
        }

        var line = new VoucherItemLineModel
        {
            StockItemId = item.Id,
            StockItem = item,
            StockItemName = item.Name,
            Quantity = qty,
            Rate = rate,
            GstRatePercent = item.GstRatePercent ?? 0,
            IsInward = isPurchaseSide,
        };
        // The line is subscribed before it joins the collection, so edits made through the grid
        // reach the handler.
        TrackItemLine(line);
        ItemLines.Add(line);
        RefreshLineHints(line);
        SyncItemLinesToLedgerLines();
    }

    /// <summary>Alt+Z - open the item's rate / movement history for the current line.</summary>
    [RelayCommand]
    public async Task OpenStockQueryForCurrentItem()
    {
        // Prefers the selected line if it has an item, otherwise the last line that has one.
        var line = SelectedItemLine is { } selected && selected.StockItemId != Guid.Empty
                   ? selected
                   : ItemLines.LastOrDefault(i => i.StockItemId != Guid.Empty);
        if (line is null)
        {
            FlashMessage = "Pick an item on a line first, then Alt+Z shows its history.";
            return;
        }

        // Carry the party (Ledger field) so the window can offer Party-wise Rate.
        var party = SelectedPartyLedger;
        // The window receives the party's id and name only when a party ledger is selected, and
        // nulls otherwise.
        await Views.ItemHistoryWindow.ShowAsync(_client, GetCompanyId(),
            line.StockItemId, line.StockItemName, party?.Id, party?.Name, IsPurchaseSide);
    }

    /// <summary>Alt+I - open the consolidated stock item form to root a new item.</summary>
    [RelayCommand]
    public void OpenNewStockItem() => RequestNewStockItem?.Invoke();

    /// <summary>
    /// Ask the view to move focus to this item line's Item cell.
    /// </summary>
    public event Action<int>? FocusItemLineRequested;

    /// <summary>
    /// Returns -1 when every line has an item.
    /// </summary>
    public int FirstBlankItemLineIndex()
    {
        for (var i = 0; i < ItemLines.Count; i++)
            if (ItemLines[i].StockItemId == Guid.Empty) return i;
        return -1;
    }

    public bool TryAddItemLine()
    {
        // Refuse while a line has no item yet - opening a field isn't an
        // entry, and stacking blank lines just clutters the bill.
        var blank = FirstBlankItemLineIndex();
        if (blank >= 0)
        {
            FlashMessage = $"Line {blank + 1} has no item yet - pick its item before adding another line.";
            FocusItemLineRequested?.Invoke(blank);
            return false;
        }

        AppendItemLine();
        return true;
    }

    [RelayCommand]
    public void AddItemLine() => TryAddItemLine();

    private void AppendItemLine()
    {
        // Stock journal matches the first arm and starts inward. Categories not listed also
        // default to inward, and the user can change the direction afterwards.
        var isPurchaseSide = SelectedVoucherType?.Category switch
        {
            VoucherCategory.Purchase or VoucherCategory.StockJournal or VoucherCategory.JobWorkIn
                or VoucherCategory.MaterialIn => true,
            VoucherCategory.Sales or VoucherCategory.DebitNote or VoucherCategory.DeliveryNote
                or VoucherCategory.RejectionOut or VoucherCategory.JobWorkOut or VoucherCategory.StockJournal
                or VoucherCategory.MaterialOut => false,
            _ => true,
        };
        // Quantity starts at 0 so the blank row has no value until an item is picked. The tracking
        // handler then raises it to 1.
        var line = new VoucherItemLineModel { Quantity = 0, IsInward = isPurchaseSide };
        TrackItemLine(line);
        ItemLines.Add(line);
        SyncItemLinesToLedgerLines();
    }

    /// <summary>
    /// Returns the first blank item line (appending one when there is none) and
    /// asks the view to focus it - used by the stock-journal transfer buttons
    /// <see cref="AddSourceLine"/> / <see cref="AddDestinationLine"/>.
    /// </summary>
    private VoucherItemLineModel BlankOrNewItemLine()
    {
        // A blank row is reused before a new one is appended, so the transfer buttons do not stack
        // empty lines.
        var blank = FirstBlankItemLineIndex();
        if (blank < 0)
        {
            AppendItemLine();
            blank = ItemLines.Count - 1;
        }

        FocusItemLineRequested?.Invoke(blank);
        return ItemLines[blank];
    }

    public bool IsStockJournal => SelectedVoucherType?.Category == VoucherCategory.StockJournal;
    public bool IsNotStockJournal => !IsStockJournal;

    [RelayCommand]
    public void AddSourceLine()
    {
        var line = BlankOrNewItemLine();
        // The direction and narration set here tag the row as the outgoing half of a transfer.
        line.IsInward = false;   // Outward OUT
        line.Narration = "Source (Outward Transfer)";
    }

    [RelayCommand]
    public void AddDestinationLine()
    {
        var line = BlankOrNewItemLine();
        // The direction and narration set here tag the row as the incoming half of a transfer.
        line.IsInward = true;    // Inward IN
        line.Narration = "Destination (Inward Transfer)";
    }

    [RelayCommand]
    public void RemoveItemLine(VoucherItemLineModel? itemLine)
    {
        if (itemLine is null) return;
        ItemLines.Remove(itemLine);
        // The grid always keeps at least one row, so removing the last line replaces it with a
        // blank one.
        if (ItemLines.Count == 0) AppendItemLine();
        SyncItemLinesToLedgerLines();
    }

    /// <summary>
    /// Subscribes to each new item line: picking the product pre-fills its name,
    /// tax and default rate, and surfaces the stock figure + shortfall warning.
    /// </summary>
    private void TrackItemLine(VoucherItemLineModel line)
    {
        // The lambda captures the line, so each subscription refers only to its own row.
        line.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(VoucherItemLineModel.StockItemId))
            {
                // An id not found in StockItems leaves the line's name, tax and rate unchanged.
                var item = StockItems.FirstOrDefault(i => i.Id == line.StockItemId);
                if (item is not null)
                {
                    line.StockItemName = item.Name;
                    // Keep the matched record on the line.
                    if (!ReferenceEquals(line.StockItem, item)) line.StockItem = item;
                    line.GstRatePercent = item.GstRatePercent ?? 0;
                    // Start from the item's rate for this voucher.
                    line.Rate = StartingRate(item);
                    if (line.Quantity <= 0) line.Quantity = 1;
                }
            }

            // Quantity, free quantity, rate or item changes refresh the stock hints.
            if (e.PropertyName is nameof(VoucherItemLineModel.StockItemId)
                or nameof(VoucherItemLineModel.Quantity)
                or nameof(VoucherItemLineModel.FreeQuantity)
                or nameof(VoucherItemLineModel.Rate))
                RefreshLineHints(line);
            // Amount and direction changes feed the manufacturing totals.
            if (e.PropertyName is nameof(VoucherItemLineModel.Amount)
                or nameof(VoucherItemLineModel.IsInward))
                RefreshMfgTotals();
            // Amount and tax changes rebuild the ledger lines derived from the item lines.
            if (e.PropertyName is nameof(VoucherItemLineModel.Amount)
                or nameof(VoucherItemLineModel.GstRatePercent))
                SyncItemLinesToLedgerLines();
        };
    }

    /// <summary>
    /// Live hints under each line: current stock and whether the line draws the
    /// stock below zero.
    /// </summary>
    private void RefreshLineHints(VoucherItemLineModel line)
    {
        // Uses the item stored on the line, or looks it up by id. When neither exists, both hints
        // are cleared.
        var item = line.StockItem ?? StockItems.FirstOrDefault(i => i.Id == line.StockItemId);
        if (item is null)
        {
            line.StockInfo = null;
            line.Warning = null;
            return;
        }

        // The DP figure prefers the purchase rate and falls back to the opening stock rate. It is
        // omitted when both are zero.
        var dp = item.PurchaseRate > 0 ? item.PurchaseRate : item.OpeningStockRate;
        line.StockInfo = $"Stock: {item.CurrentStockQty:0.##} {item.UnitSymbol}".TrimEnd()
                       + (dp > 0 ? $" · DP {dp:0.##}" : string.Empty);

        // The stock/cost warnings only make sense on a draw - Sales,
        // Credit Note, Delivery Note, Rejection Out.
        var checksStock = SelectedVoucherType?.Category is
            VoucherCategory.Sales or VoucherCategory.CreditNote or VoucherCategory.DeliveryNote
            or VoucherCategory.RejectionOut;

        var warnings = new List<string>();
        // Inventory-only (stock-journal) vouchers legitimately go to 0 or
        // negative - a pure movement doesn't need the item to literally
        // exist already.
        if (checksStock && !IsInventoryOnlyMode && line.BaseUnitQuantity
            + (line.UseAlternateUnit ? line.FreeQuantity / line.AlternateUnitConversionFactor!.Value : line.FreeQuantity) > item.CurrentStockQty)
            warnings.Add($"Only {item.CurrentStockQty:0.##} in stock");
        // Compares the per-base-unit rate with purchase cost, and only when both are positive.
        if (checksStock && line.Rate > 0 && item.PurchaseRate > 0 && line.BaseRate < item.PurchaseRate)
            warnings.Add($"Rate is below purchase cost ({item.PurchaseRate:0.##})");

        // Append the party's latest rate and any below-rate warning.
        var (partyInfo, partyWarning) = PartyRateHints(line);
        if (partyInfo is not null) line.StockInfo += " · " + partyInfo;
        if (partyWarning is not null) warnings.Add(partyWarning);

        // Multiple warnings are joined with " · ", and none clears the field to null.
        line.Warning = warnings.Count == 0 ? null : string.Join(" · ", warnings);
        line.NotifySummaryChanged();
        // Each non-empty warning on a named line is also flashed, so it appears even when that row
        // is off screen.
        if (!string.IsNullOrWhiteSpace(line.Warning) && !string.IsNullOrWhiteSpace(line.StockItemName))
            FlashMessage = $"{line.StockItemName}: {line.Warning}";
    }
}
