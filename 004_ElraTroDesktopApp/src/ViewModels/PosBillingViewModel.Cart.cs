using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.Core.Printing;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Inventory.RateHistory;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// POS billing — barcode scan, cart, and tender totals.
/// </summary>
public partial class PosBillingViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ElraTro.Desktop.App.Controls.ISpotAlterHost
{
    // ---------- Scan / add-to-cart commands ----------

    /// <summary>Scan barcode / enter name / part → exact match adds 1; otherwise opens the picker.</summary>
    [RelayCommand]
    public void ScanOrAddItem()
    {
        if (AnyPanelOpen) return; // don't add behind an open picker

        var raw = BarcodeInput?.Trim();
        var typed = raw;                   // the name the cashier typed
        if (string.IsNullOrWhiteSpace(raw))
        {
            OpenLookup();
            return;
        }

        var input = raw;

        // xQty syntax: "12*CHJ-3A001" adds 12 in one scan. A bare "x" splits
        // wrongly (9x15 rods are a thing), so only an explicit * triggers it.
        decimal qty = 1m;
        var star = input.IndexOf('*');
        // The prefix must parse as a positive decimal. "0*X", "-2*X" or "abc*X" leave qty at 1 and
        // search for the whole text, star included. A leading "*" (star at 0) is not treated as a
        // quantity either.
        if (star > 0 && decimal.TryParse(input[..star], out var parsedQty) && parsedQty > 0)
        {
            qty = parsedQty;
            input = input[(star + 1)..].Trim();
        }

        // Barcode and part number are checked first and exactly, so a scanned code always beats a
        // highlighted suggestion or a name match.
        var match = CachedItems.FirstOrDefault(i =>
            string.Equals(i.Barcode, input, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(i.PartNumber, input, StringComparison.OrdinalIgnoreCase));

        // Keyboard-only workflow: type letters, suggestions narrow live, Enter
        // takes the highlighted one. No popup, no mouse.
        if (match == null && HasScanSuggestions && SelectedScanSuggestion != null)
        {
            match = SelectedScanSuggestion;
        }

        match ??= CachedItems.FirstOrDefault(i =>
            string.Equals(i.Name, input, StringComparison.OrdinalIgnoreCase));

        if (match == null)
        {
            // Only the first 50 partial matches are collected. Exactly one hit is added directly,
            // several open the picker, and none falls through to the refresh below.
            var hits = CachedItems
                .Where(i => i.Name.Contains(input, StringComparison.OrdinalIgnoreCase) ||
                            (i.Barcode?.Contains(input, StringComparison.OrdinalIgnoreCase) ?? false))
                .Take(50)
                .ToList();
            if (hits.Count == 1) match = hits[0];
            else if (hits.Count > 1)
            {
                LookupResults.Clear();
                foreach (var h in hits) LookupResults.Add(h);
                // hits is non-empty here, so LookupResults[0] always exists.
                SelectedLookupItem = LookupResults[0];
                IsLookupOpen = true;
                ClearSuggestions();
                SetStatus($"{hits.Count} items match \"{input}\". Pick one and press Enter.");
                return;
            }
        }

        if (match != null)
        {
            AddItemToCart(match, qty);
            BarcodeInput = string.Empty;
            ClearSuggestions();
            SetStatus($"Added {qty:0.##} x {match.Name}.");
        }
        else
        {
            // The pick list was a snapshot — refresh before concluding the item
            // doesn't exist, in case it was added after this screen opened.
            SetStatus($"No item found for \"{input}\". Checking for items added since this screen opened...", true);
            // Fire-and-forget: ScanOrAddItem stays synchronous.
            _ = RefreshItemsAndRetryAsync(input, typed ?? string.Empty);
        }
    }

    /// <summary>
    /// Sale-rate auto-fill default for a cart line — resolved once per item by
    /// <see cref="ElraTro.Desktop.Core.Pos.ItemRateResolver"/> instead of a
    /// parallel if-chain per caller.
    /// </summary>
    private decimal AutoRate(StockItemDto item)
    {
        var (rate, _) = ElraTro.Desktop.Core.Pos.ItemRateResolver.ForSale(
            _partySlab.RateFor(item.Id),
            _partyRates.TryGetValue(item.Id, out var partyRate) ? partyRate.Rate : (decimal?)null,
            _historyRates.SaleRate(item.Id),
            item.SalesRate);
        return rate;
    }

    /// <summary>
    /// Loads the selected party's slab, then only ever refreshes cart rates the
    /// user has not edited (the line still carries the previous auto-fill value).
    /// Guarded by a request counter so rapid party changes cannot apply a stale
    /// slab after a newer one.
    /// </summary>
    private async Task RefreshPartySlabAsync(Guid partyId)
    {
        var request = ++_slabRequest;

        var slab = partyId == Guid.Empty
            ? CustomerSlabRates.None
            : await CustomerSlabRates.LoadAsync(_client.HttpClient, _companyId, partyId, DateTime.Today);
        IReadOnlyDictionary<Guid, PartyLastRateDto> rates = new Dictionary<Guid, PartyLastRateDto>();
        if (partyId != Guid.Empty)
        {
            try
            {
                // A failed history load leaves the rates empty, but the slab is still applied.
                var history = await _client.Inventory.GetItemRateHistoryAsync(_companyId, false, partyId);
                rates = history.PartyLastRates;
            }
            catch { /* history unavailable — fall back to item sales rate */ }
        }
        // Only the newest call applies its result: each call takes its own number before awaiting,
        // and a call that finishes after a later party change sees a different counter and drops
        // its slab and rates.
        if (request != _slabRequest) return;
        // Items are grouped by Id because the cached list may hold the same Id twice, and
        // ToDictionary would throw on a duplicate key.
        var items = CachedItems.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.First());
        // Cart lines whose item is no longer in the cached list are skipped, so their rates stay
        // as they are.
        var lines = CartItems.Where(c => items.ContainsKey(c.StockItemId)).ToList();
        // The old auto-fill rates must be captured before _partySlab and _partyRates are replaced,
        // because AutoRate reads those fields; afterwards it would return the new rate and every
        // line would look edited.
        var before = lines.Select(c => AutoRate(items[c.StockItemId])).ToList();

        _partySlab = slab;
        _partyRates = rates;
        PartySlabText = slab.HasSlab ? slab.SlabName + " slab rates" : null;

        for (var k = 0; k < lines.Count; k++)
        {
            var newAuto = AutoRate(items[lines[k].StockItemId]);
            // A line counts as untouched only while its rate still equals the previous auto-fill.
            // If the user typed exactly that value, it is treated as untouched and follows the new
            // slab.
            if (lines[k].Rate == before[k] && newAuto != before[k]) lines[k].Rate = newAuto;
            // Lines the user typed a different rate into are left untouched.
        }
    }

    private async Task<ElraTro.Desktop.Core.Pos.ItemHistoryRates> LoadSaleHistoryAsync()
    {
        try
        {
            var r = await _client.Inventory.GetItemRateHistoryAsync(_companyId, false, null);
            return new ElraTro.Desktop.Core.Pos.ItemHistoryRates(
                r.HistoryRates, null);
        }
        catch { return ElraTro.Desktop.Core.Pos.ItemHistoryRates.Empty; }
    }

    /* Alt+Z — the prices this item was billed at, for the selected
       (or last) cart line. */
    [RelayCommand]
    public async Task OpenItemHistory()
    {
        var line = SelectedLine ?? CartItems.LastOrDefault();
        if (line == null)
        {
            SetStatus("Add an item first, then Alt+Z shows its history.", error: true);
            return;
        }
        await ItemHistoryWindow.ShowAsync(_client, _companyId, line.StockItemId,
            line.ItemName, HasParty ? PartyLedger.Id : (Guid?)null,
            HasParty ? PartyLedger.Name : null, false);
    }

    /// <summary>
    /// Adds an item to the cart, or bumps the quantity of its existing line.
    /// </summary>
    public void AddItemToCart(StockItemDto item, decimal qty = 1m)
    {
        // A zero or negative quantity is turned into 1, so a call never adds nothing or subtracts.
        if (qty <= 0) qty = 1m;

        // Lines are matched only by StockItemId, so scanning an item again adds to its existing
        // line and keeps the rate and discount already on that line.
        var existing = CartItems.FirstOrDefault(c => c.StockItemId == item.Id);
        if (existing != null)
        {
            existing.Quantity += qty;
            SelectedLine = existing;
        }
        else
        {
            var line = new PosCartLineItem
            {
                StockItemId = item.Id,
                ItemName = item.Name,
                Unit = item.UnitSymbol ?? "Pcs",
                UnitSymbol = item.UnitSymbol ?? "Pcs",
                AlternateUnitSymbol = item.AlternateUnitSymbol,
                AlternateUnitConversionFactor = item.AlternateUnitConversionFactor,
                HasAlternateUnit = !string.IsNullOrWhiteSpace(item.AlternateUnitSymbol)
                                   && item.AlternateUnitConversionFactor > 0,
                Barcode = item.Barcode,
                Hsn = item.HsnCode,
                Mrp = item.Mrp,
                StockInHand = item.CurrentStockQty,
                Rate = AutoRate(item),
                Quantity = qty,
                TaxPercent = item.GstRatePercent ?? 0m,
                DiscountPercent = 0m,
            };
            // Every line edit, whether quantity, rate or discount, recalculates the whole bill.
            // The handler is never removed, so a line taken out of the cart keeps its
            // subscription.
            line.PropertyChanged += (_, _) => RecalculateTotals();
            CartItems.Add(line);
            SelectedLine = line;
        }
        RecalculateTotals();
    }

    /// <summary>Reads a lookup column's visibility from the Pos.Lookup.* settings.</summary>
    private bool LookupCol(string name, bool fallback) =>
        _settings.Get<bool?>("Pos.Lookup." + name, fallback).GetValueOrDefault(fallback);

    /// <summary>Shows the unit column in the item lookup. Off by default.</summary>
    public bool LookupShowUnit
    {
        get => LookupCol("Unit", false);
        set
        {
            _settings.Set<bool>("Pos.Lookup.Unit", value);
            OnPropertyChanged(nameof(LookupShowUnit));
        }
    }

    /// <summary>Item search layout — the same rules as the accounting voucher
    /// pickers, one preference for the whole desktop.</summary>
    public ElraTro.Desktop.App.Infrastructure.ItemSearchView ItemView =>
        ElraTro.Desktop.App.Infrastructure.ItemSearchView.For(_settings);

    private Avalonia.Controls.Templates.IDataTemplate? _itemSearchTemplate;

    /// <summary>Built lazily on first use.</summary>
    public Avalonia.Controls.Templates.IDataTemplate ItemSearchTemplate
        => _itemSearchTemplate ??= ElraTro.Desktop.App.Controls.ItemSearchRow.Template(
            ItemView, () => false);

    [RelayCommand]
    public void ResetItemSearchView() => ItemView.Reset();

    /// <summary>Refills the popup with the active items matching every word
    /// of the search box.</summary>
    private void FillLookup()
    {
        // An empty search gives no words, and All() over no words is true, so every active item is
        // listed (up to 200).
        var words = (LookupSearch ?? string.Empty)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // "bea 1 f" narrows the same as "1 bea f".
        LookupResults.Clear();
        foreach (var item in CachedItems
                     .Where(i => i.IsActive && words.All(w =>
                                 Contains(i.Name, w)
                                 || Contains(i.PartNumber, w)
                                 || Contains(i.Barcode, w)
                                 || Contains(i.ItemGroupName, w)
                                 || i.Aliases.Any(a => Contains(a, w))))
                     // First word hitting the *start* of the name outranks a
                     // first-word-anywhere match: "Beam 2in" is listed before every
                     // item that merely mentions Beam somewhere in its name.
                     .OrderBy(i => words.Length > 0
                                   && i.Name.StartsWith(words[0], StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                     .ThenBy(i => i.Name)
                     .Take(200))
            LookupResults.Add(item);

        SelectedLookupItem = LookupResults.FirstOrDefault();
    }

    /// <summary>Moves the keyboard cursor through the visible rows, clamped at
    /// both ends — Up at the first row or Down at the last row stays put.</summary>
    private void MoveLookup(int step)
    {
        if (LookupResults.Count == 0) return;
        // If the selected item isn't in the list, IndexOf gives -1. Down then lands on row 0, and
        // Up clamps to row 0.
        var current = SelectedLookupItem != null ? LookupResults.IndexOf(SelectedLookupItem) : -1;
        SelectedLookupItem = LookupResults[Math.Clamp(current + step, 0, LookupResults.Count - 1)];
    }

    /// <summary>
    /// The tax posting's ledgers. A named choice posts the whole tax to that
    /// one ledger. On Auto, a CGST ledger paired with an SGST (else UTGST)
    /// ledger is used when both exist, else the first output GST ledger.
    /// </summary>
    private IReadOnlyList<(Guid Id, string Role)> OutputTaxLedgers(decimal tax)
    {
        // With no tax ledger chosen, or the empty-Id choice, nothing is posted even when tax is
        // positive.
        if (TaxLedger == null || TaxLedger.Id == Guid.Empty)
            return Array.Empty<(Guid, string)>();

        if (TaxLedger != LedgerChoice.Auto)
            return new[] { (TaxLedger.Id, "Output GST") };

        // Auto with zero or negative tax posts to no ledger and skips the lookup, so the throw
        // below can't happen.
        if (tax <= 0)
            return Array.Empty<(Guid, string)>();

        var taxes = TaxLedgerChoices
            .Where(l => l.Id != Guid.Empty && l != LedgerChoice.Auto)
            .ToList();

        var central = FindTaxLedger("CGST");
        // Names are matched with Contains, so a ledger called "Input CGST" also counts as the
        // central ledger. The first match in TaxLedgerChoices order wins.
        var state = FindTaxLedger("SGST") ?? FindTaxLedger("UTGST");
        if (central != null && state != null)
            return new[]
            {
                (central.Id, "Output CGST"),
                (state.Id, "Output SGST"),
            };

        var fallback = taxes.FirstOrDefault(l =>
            l.Name.Contains("output", StringComparison.OrdinalIgnoreCase)
            && l.Name.Contains("GST", StringComparison.OrdinalIgnoreCase));
        if (fallback != null) return new[] { (fallback.Id, "Output GST") };

        // Any caller that can reach Auto with positive tax must be ready to catch this;
        // ReceiptTaxes catches it.
        throw new InvalidOperationException(
            "Output GST is on Auto but there are no Output CGST / Output SGST ledgers. Create them under Duties & Taxes, or pick the GST ledger in Counter settings (F11).");

        LedgerChoice? FindTaxLedger(string code) =>
            taxes.FirstOrDefault(l => l.Name.Contains(code, StringComparison.OrdinalIgnoreCase));
    }

    [RelayCommand]
    public void OpenLookup() { _lookupSearch = BarcodeInput?.Trim() ?? string.Empty; OnPropertyChanged(nameof(LookupSearch)); FillLookup(); IsLookupOpen = true; }

    [RelayCommand]
    public void PickLookupItem(StockItemDto? item)
    {
        item ??= SelectedLookupItem;
        if (item == null) return;
        AddItemToCart(item, 1);
        IsLookupOpen = false;
        BarcodeInput = string.Empty;
        SetStatus("Added " + item.Name + ".");
    }

    // ---------- Cart line commands ----------

    /// <summary>Adds one to the cart line quantity.</summary>
    [RelayCommand]
    public void IncrementQuantity(PosCartLineItem? line)
    {
        line ??= SelectedLine;
        if (line == null) return;
        line.Quantity += 1;
        RecalculateTotals();
    }

    /// <summary>Subtracts one; removes the line if it drops to zero or below.</summary>
    [RelayCommand]
    public void DecrementQuantity(PosCartLineItem? line)
    {
        line ??= SelectedLine;
        if (line == null) return;

        if (line.Quantity > 1)
        {
            line.Quantity -= 1;
        }
        else
        {
            // Any quantity of 1 or less, fractions included, removes the line instead of going to
            // zero or below.
            CartItems.Remove(line);
        }
        RecalculateTotals();
    }

    /// <summary>Removes the line from the cart.</summary>
    [RelayCommand]
    public void RemoveLine(PosCartLineItem? line)
    {
        line ??= SelectedLine;
        if (line == null) return;
        CartItems.Remove(line);
        // After a removal the last line is selected, so Alt+Z and the line commands still have a
        // target.
        SelectedLine = CartItems.LastOrDefault();
        RecalculateTotals();
    }

    /// <summary>Removes every line from the cart and resets totals.</summary>
    [RelayCommand]
    public void ClearCart()
    {
        if (CartItems.Count == 0) return;
        // With no confirm handler attached, the cart is cleared at once without asking.
        if (RequestDiscardConfirm is not null)
            RequestDiscardConfirm.Invoke(
                $"Clear this bill ({CartItems.Count} item(s), ₹{GrandTotalForPrompt:N2})? Hold it with F5 instead to finish it later.",
                ClearCartNow);
        else
            ClearCartNow();
    }

    /// <summary>Raised by ClearCart; the view shows a Yes/No dialog.</summary>
    public event Action<string, Action>? RequestDiscardConfirm;

    /// <summary>
    /// This sums line totals only, without the bill discount or round-off, so the amount in the
    /// prompt can differ from the net payable.
    /// </summary>
    private decimal GrandTotalForPrompt => CartItems.Sum(c => c.LineTotal);

    private void ClearCartNow()
    {
        // Checked again because the confirm callback runs later, and the cart may be empty by
        // then.
        if (CartItems.Count == 0) return;
        CartItems.Clear();
        // The bill discount is reset with the cart so the next bill doesn't inherit it.
        BillDiscountPercent = 0m;
        RecalculateTotals();
        SetStatus("Bill cleared.");
    }

    /// <summary>
    /// The bill roll-up (<see cref="ElraTro.Desktop.Core.Pos.PosBillCalculator"/>)
    /// for the current cart + bill-level discount; <see cref="RecalculateTotals"/>
    /// exposes it and the receipt is built from it.
    /// </summary>
    private ElraTro.Desktop.Core.Pos.PosBillTotals CurrentTotals() =>
        ElraTro.Desktop.Core.Pos.PosBillCalculator.Calculate(
            CartItems.Select(c => c.ToInput()), BillDiscountPercent);

    // ---------- Tender ----------

    /// <summary>
    /// Recomputes the gross, subtotal, tax, discount, round-off, net payable and
    /// total quantity from the cart, then refreshes the receipt preview.
    /// </summary>
    public void RecalculateTotals()
    {
        var t = CurrentTotals();
        GrossAmount = t.Gross;
        Subtotal = t.Taxable;
        TotalTax = t.Tax;
        TotalDiscount = t.Discount;
        // Before rounding.
        GrandTotal = t.GrandTotal;
        RoundOff = t.RoundOff;
        NetPayable = t.NetPayable;
        TotalQuantity = CartItems.Sum(c => c.Quantity);

        UpdateAsciiPreview();
    }

    // ---------- Receipt printing ----------

    /// <summary>The receipt's print profile: the saved POS profile, with the
    /// counter's receipt printer when one is set.</summary>
    private PrintProfile ReceiptProfile()
    {
        // The saved profile (F11 + per-company Print Setup).
        var profile = ElraTro.Desktop.App.Infrastructure.CompanyPrintProfiles.Resolve(_settings, "POS");
        // The counter's receipt printer wins over the saved profile.
        if (!string.IsNullOrWhiteSpace(ReceiptPrinter))
            profile = profile with { PrinterName = ReceiptPrinter };
        // Thermal receipts are text.
        if (!profile.IsTextPrinter)
            return profile with { Layout = PrintLayout.Thermal80 };
        return profile;
    }

    /// <summary>The current bill as a POS document, built from the same
    /// totals the screen shows.</summary>
    private PrintDocument CartDocument(
        string billNumber,
        IReadOnlyList<(string, decimal)> payments,
        decimal cashReceived,
        decimal change)
    {
        var totals = CurrentTotals(); // the same roll-up RecalculateTotals exposes
        // With no company loaded, the header is built from the store fields, and a blank address
        // gives no address lines.
        var company = _company != null
            ? _voucherPrinter.CompanyFor(_company, "POS")
            : new PrintCompany(
                _storeName,
                string.IsNullOrWhiteSpace(_storeAddress)
                    ? Array.Empty<string>()
                    : new[] { _storeAddress },
                _storeGstin, _storePhone, null, null);

        // The Select index i pairs each cart line with totals.Lines[i]. This needs the calculator
        // to return one line per input, in cart order.
        var items = CartItems.Select((c, i) => new PrintItemLine(
            c.ItemName, c.Hsn, c.Quantity, c.Unit, c.Rate,
            c.TaxPercent > 0 ? c.TaxPercent : null,
            totals.Lines[i].Taxable,
            Note: LineNarration(c),
            DiscountPercent: c.DiscountPercent > 0 ? c.DiscountPercent : null)).ToList();

        // A blank name or "Cash Customer" (any case) is a counter sale. It prints no party unless
        // a phone number was given.
        var counterSale = string.IsNullOrWhiteSpace(CustomerName)
            || CustomerName.Trim().Equals("Cash Customer", StringComparison.OrdinalIgnoreCase);
        var customer = counterSale && string.IsNullOrWhiteSpace(CustomerPhone)
            ? null
            : new PrintParty(
                counterSale ? "Cash Customer" : CustomerName.Trim(),
                null, null, null,
                string.IsNullOrWhiteSpace(CustomerPhone) ? null : CustomerPhone.Trim());

        var details = new PrintPosDetails(
            Cashier: string.IsNullOrWhiteSpace(CashierName) ? null : CashierName.Trim(),
            Counter: CounterNumber,
            Time: DateTime.Now,
            Payments: payments,
            CashReceived: cashReceived,
            Change: change,
            // Gross less taxable, never negative.
            Discount: totals.Gross - totals.Taxable > 0m ? totals.Gross - totals.Taxable : 0m);

        return new PrintDocument(
            Title: "TAX INVOICE",
            Company: company,
            Number: billNumber,
            Date: DateOnly.FromDateTime(DateTime.Today),
            Party: customer,
            Items: items,
            Ledgers: Array.Empty<PrintLedgerLine>(),
            Taxes: ReceiptTaxes(totals.Tax),
            Taxable: totals.Taxable,
            RoundOff: totals.RoundOff,
            Total: totals.NetPayable,
            AmountInWords: DocumentRenderer.AmountInWords(totals.NetPayable),
            Pos: details);
    }

    /// <summary>
    /// The receipt's GST rows: an even CGST/SGST split when the tax posts to a
    /// ledger pair, else one combined GST row.
    /// </summary>
    private IReadOnlyList<(string Code, decimal Amount)> ReceiptTaxes(decimal tax)
    {
        if (tax <= 0) return Array.Empty<(string, decimal)>();

        IReadOnlyList<(Guid Id, string Role)> targetLedgers;
        try { targetLedgers = OutputTaxLedgers(tax); }
        catch (InvalidOperationException) { targetLedgers = Array.Empty<(Guid, string)>(); }
        // An explicitly named ledger gives one entry and so prints a single "GST" row. Only Auto
        // with a CGST/SGST pair splits the tax.
        if (targetLedgers.Count == 2)
        {
            // The CGST half is rounded to paise and SGST takes the rest, so the two always add
            // back to the tax. Example: 10.05 gives CGST 5.03 and SGST 5.02.
            var half = Math.Round(tax / 2m, 2, MidpointRounding.AwayFromZero);
            return new[] { ("CGST", half), ("SGST", tax - half) };
        }
        return new[] { ("GST", tax) };
    }

    /// <summary>
    /// Pre-tender preview of the receipt as plain text.
    /// </summary>
    private void UpdateAsciiPreview() =>
        LiveReceiptAscii = CartItems.Count == 0
            ? string.Empty
            : DocumentRenderer.Text(CartDocument("(preview)", new[] { ("Cash", NetPayable) }, 0, 0), ReceiptProfile());

    /// <summary>Opens the tender sheet once the sale checks pass.</summary>
    [RelayCommand]
    public async Task OpenTender()
    {
        if (CartItems.Count == 0)
        {
            const string empty = "Please add at least one item before taking payment.";
            SetStatus(empty, error: true);
            RequestNotification?.Invoke("Cart Empty", empty, true);
            return;
        }
        // The flag is cleared in finally, so a check that throws or fails doesn't block F12 for
        // good.
        if (_checkingSale) return; // a rapid F12 mustn't stack a second check
        _checkingSale = true;
        try
        {
            if (!await PassSaleChecksAsync()) return;
        }
        finally
        {
            _checkingSale = false;
        }

        // Keep the tender balance in step when a return or exchange credit changes.
        if (!_creditSlotsHooked)
        {
            PosReturn.Changed += RecalculateTender;
            PosExchange.Changed += RecalculateTender;
            _creditSlotsHooked = true;
        }
        ResetOtherTenders();
        CardReference = string.Empty;
        UpiReference = string.Empty;
        RecalculateTender();
        // Cash given is preset to the cash due, so the tender starts balanced with no change.
        CashGiven = TenderCash;
        TenderError = null;
        IsTenderDialogOpen = true;
    }
}
