/*
 * Runs the checkout end of a POS bill and the panels around it. PassSaleChecksAsync reloads the
 * company and either blocks the sale on its Sales Configuration flags or lets the user override
 * server entry alerts. The non-cash tenders are summed by NonCashTendered, and RecalculateTender
 * turns that sum into the cash still due, the change and a tender error. The rest reprints or
 * shares the last bill, builds the bill-list and compliance consoles on first use, and stores
 * column visibility and order through _settings. It also holds and recalls carts through
 * _heldBills, and sends Back and Close through an exit confirmation while the cart has items.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Pos;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.Setup;
using BranoRel.Application.Features.Contacts.Commands;
using BranoRel.Application.Features.Contacts.Dtos;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Shared.Enums;

namespace ElraTro.Desktop.App.ViewModels;

public partial class PosBillingViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, Controls.ISpotAlterHost
{
    // ── Sale validation — the company's "Sales Configuration" flags ───────
    private async Task<bool> PassSaleChecksAsync()
    {
        // Only lines with a real stock item and a positive quantity are checked. Blank rows and
        // zero-quantity rows never block a sale.
        var lines = CartItems.Where(c => c.StockItemId != Guid.Empty && c.Quantity > 0).ToList();
        // An empty bill or an unset company passes straight through to payment.
        if (lines.Count == 0 || _companyId == Guid.Empty) return true;
        // The company is fetched again so the flags are current. A failed fetch keeps the
        // previously loaded _company, and if that is null both flag checks below are skipped.
        try { _company = await _client.Companies.GetByIdAsync(_companyId); } catch { }
        var issues = new List<string>();
        if (_company?.RestrictSaleBelowDpPrice == true)
        {
            foreach (var c in lines)
            {
                var item = CachedItems.FirstOrDefault(i => i.Id == c.StockItemId);
                // The cost is ValuationRate when positive, else PurchaseRate when positive, else
                // OpeningStockRate. An item not in the cache costs 0, which skips the below-cost
                // test. Example: with no valuation and a purchase rate of 80, a BaseRate of 75 is
                // reported.
                var cost = item is null ? 0m : item.ValuationRate > 0 ? item.ValuationRate!.Value : item.PurchaseRate > 0 ? item.PurchaseRate : item.OpeningStockRate;
                // A zero or negative Rate is reported whatever the cost, while the below-cost
                // comparison uses BaseRate.
                if (c.Rate <= 0) issues.Add($"\"{c.ItemName}\": the sale rate is ₹0.00.");
                else if (cost > 0 && c.BaseRate < cost) issues.Add($"\"{c.ItemName}\": ₹{c.BaseRate:N2} is below its cost ₹{cost:N2}.");
            }
        }
        if (_company?.RestrictSaleOnInsufficientStock == true)
        {
            // Lines are grouped by stock item, so the same item on several lines is summed in base
            // units first. Example: lines of 3 and 4 against a stock of 6 give 7 > 6, which blocks
            // the sale.
            foreach (var g in lines.GroupBy(c => c.StockItemId))
            {
                var item = CachedItems.FirstOrDefault(i => i.Id == g.Key);
                // Items missing from CachedItems cannot be checked for stock and are let through.
                if (item is null) continue;
                var qty = g.Sum(c => c.BaseUnitQuantity);
                if (qty > item.CurrentStockQty)
                    issues.Add($"\"{item.Name}\": {qty:0.###} on the bill, only {Math.Max(0, item.CurrentStockQty):0.###} {item.UnitSymbol} in stock.");
            }
        }
        if (issues.Count > 0)
        {
            // The status bar shows only the first issue. The dialog lists up to eight, so 11
            // issues show 8 plus "… and 3 more."
            SetStatus("Not billed - " + issues[0], true);
            await Views.MessageWindow.ShowAsync("Sale blocked by Sales Configuration",
                string.Join("\n", issues.Take(8)) + (issues.Count > 8 ? $"\n… and {issues.Count - 8} more." : string.Empty)
                + "\n\nPut the rate / quantity right, or change Company Settings › Sales Configuration.");
            return false;
        }

        // Entry alerts come from the server for today's date and the grand total. Each line sends
        // DiscountPercent when positive, otherwise HoldDiscountPercent.
        IReadOnlyList<BranoRel.Application.Features.EntryAlerts.EntryAlert> alerts;
        try
        {
            // If the alert check itself fails, the sale proceeds rather than being blocked.
            alerts = await EntryAlertsApi.CheckAsync(_client, _companyId, "Sales", null, DateOnly.FromDateTime(DateTime.Today), null, GrandTotal,
                lines.Select(c => new BranoRel.Application.Features.EntryAlerts.EntryAlertLine(
                    c.StockItemId, c.Quantity, c.Rate, c.DiscountPercent > 0 ? c.DiscountPercent : c.HoldDiscountPercent)).ToList(), null);
        }
        catch { return true; }
        if (alerts.Count == 0) return true;
        // The user chooses whether to continue despite the alerts. Declining keeps the bill open
        // and only sets a status.
        var proceed = await Views.EntryAlertsWindow.AskAsync(alerts);
        if (!proceed) SetStatus("Payment not taken - correct the bill (or continue anyway).", true);
        return proceed;
    }

    // ── Non-cash legs that need a reference at the till ──────────────────
    [RelayCommand]
    public async Task LookupPosReturnAsync()
    {
        // The limit passed is the net payable less what the other modes cover, leaving out the
        // return's own current amount. Example: NetPayable 1000, card 300, return 200 gives
        // NonCashTendered 500 and others 300, so the limit is 700.
        await PosReturn.LookupAsync(_client, _companyId, Math.Max(0, NetPayable - (NonCashTendered - Math.Max(0, PosReturn.Amount))));
        // CashGiven is set to TenderCash so the cash handed over matches what is still due after
        // the return.
        CashGiven = TenderCash;
    }

    [RelayCommand]
    public async Task LookupPosExchangeAsync()
    {
        // Same limit as the return lookup, computed without the exchange's own amount.
        await PosExchange.LookupAsync(_client, _companyId, Math.Max(0, NetPayable - (NonCashTendered - Math.Max(0, PosExchange.Amount))));
        CashGiven = TenderCash;
    }

    private void ResetOtherTenders()
    {
        // Every non-cash mode, its references and the return and exchange lookups are cleared,
        // leaving the whole bill to cash.
        TenderCard = TenderUpi = TenderCheque = 0;
        TenderCoupon = TenderCredit = 0;
        ChequeReference = CouponCode = string.Empty;
        PosReturn.Reset();
        PosExchange.Reset();
    }

    /// <summary>What the net bill is settled with right now, across every mode.</summary>
    private decimal NonCashTendered =>
        Math.Max(0, TenderCard) + Math.Max(0, TenderUpi) + Math.Max(0, TenderCheque)
        + Math.Max(0, PosReturn.Amount) + Math.Max(0, PosExchange.Amount)
        + Math.Max(0, TenderCoupon) + Math.Max(0, TenderCredit);

    /// <summary>
    /// Moves the cash still due onto the customer's ledger as credit.
    /// </summary>
    [RelayCommand]
    public void BalanceOnCredit()
    {
        // Credit is refused without a party ledger, and the message goes into TenderError.
        if (!HasParty)
        {
            TenderError = "Choose the customer's ledger (Party) first - a credit bill needs a party.";
            return;
        }
        // The current cash due is added onto any existing credit. Example: TenderCash 250 and
        // credit 0 give credit 250, with CashGiven set to 0.
        TenderCredit = Math.Max(0, TenderCredit + TenderCash);
        CashGiven = 0;
    }

    /// <summary>
    /// The error is picked in order: over-tender first, then credit without a party, then the
    /// return's problem, then the exchange's. Non-cash must exceed the net bill by more than 0.005
    /// to count as over-tender.
    /// </summary>
    private void RecalculateTender()
    {
        var nonCash = NonCashTendered;
        // Example: NetPayable 1000 and non-cash 300 give TenderCash 700. With CashGiven 1000,
        // ChangeReturn is 300, and with CashGiven at or below 700 it is 0.
        TenderCash = Math.Max(0, NetPayable - nonCash);
        ChangeReturn = CashGiven > TenderCash ? CashGiven - TenderCash : 0;
        // A bad reference / an over-credited return must say so on the confirm
        // screen - saying nothing lets the bill be taken and then save as an
        // unsettled cash bill the desk never sees.
        TenderError = nonCash > NetPayable + 0.005m
            ? $"Card, UPI, cheque, sales return, exchange, coupon and credit (₹{nonCash:N2}) are more than the bill (₹{NetPayable:N2})."
            : TenderCredit > 0 && !HasParty
                ? "A credit amount needs the customer's ledger - choose the Party (or take the money now)."
                : PosReturn.Problem() ?? PosExchange.Problem();
    }

    [RelayCommand]
    public void CloseTenderDialog()
    {
        // Only hides the dialog; the tender amounts entered stay as they are.
        IsTenderDialogOpen = false;
    }

    /// <summary>
    /// F8 Cash and Save - no dialog: the whole amount due is taken as cash
    /// and the bill is completed.
    /// </summary>
    [RelayCommand]
    public async Task ExpressCashAsync()
    {
        // An empty cart is reported both in the status bar and as a notification, and no bill is
        // attempted.
        if (CartItems.Count == 0)
        {
            const string message = "Please add at least one item before taking payment.";
            SetStatus(message, true);
            RequestNotification?.Invoke("Cart Empty", message, true);
            return;
        }
        // The order matters. Clearing the other tenders and recalculating makes TenderCash equal
        // the net payable, and setting CashGiven to it makes the change 0 before the bill is
        // completed.
        ResetOtherTenders();
        RecalculateTender();
        CashGiven = TenderCash;
        await CompleteBillAsync();
    }

    /// <summary>
    /// What prints down an item's S.No line, or <c>null</c> when there is
    /// nothing to note. Description first, then the alternate-unit quantity,
    /// both together when both are set.
    /// </summary>
    private static string? LineNarration(PosCartLineItem c)
    {
        // Example: description "gift wrap" on a line using its alternate unit with quantity 2 Box
        // gives "gift wrap · 2 Box".
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(c.Description)) parts.Add(c.Description.Trim());
        if (c.UseAlternateUnit) parts.Add($"{c.Quantity} {c.ActiveUnit}");
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    /// <summary>
    /// Sends the receipt to the receipt (thermal) printer named in settings.
    /// If none is configured, the receipt is not printed.
    /// </summary>
    private string? TryPrint(byte[] bytes)
    {
        // Returns a suffix for the caller's status text instead of throwing. The caller appends
        // it, as ReprintLast does.
        if (string.IsNullOrWhiteSpace(ReceiptPrinter))
            return " Receipt not printed: choose a receipt printer in Counter settings (F11).";
        // The printer name and bill number are captured now, so the background print reports on
        // this bill even if the screen moves on.
        var printer = ReceiptPrinter!;
        var bill = LastBillNumber ?? "the last bill";
        // Off the UI thread - a busy spooler or a dead USB cable must never
        // wedge the billing screen.
        _ = Task.Run(() =>
        {
            // RawPrint returns an error value on failure, which is reported through
            // NotifyNotPrinted.
            if (RawPrint(printer, bytes) is { } error) NotifyNotPrinted(bill, error);
        });
        return " Printing receipt...";   // the verdict arrives as a desktop notification
    }

    /// <summary>
    /// Reprints the last bill: the stored receipt straight away, otherwise
    /// through the voucher printer.
    /// </summary>
    [RelayCommand]
    public async Task ReprintLast()
    {
        // The receipt just printed is still in memory - reprint it straight away.
        if (_lastReceipt is not null && _lastAfterSaveMode == 0 && !PosPrintsOnPages)
        {
            SetStatus("Reprint of " + LastBillNumber + ":" + TryPrint(_lastReceipt), false);
            return;
        }
        // Reached when no receipt is in memory, the after-save mode is not 0, or POS prints on
        // pages. The voucher printer then prints the saved bill by id.
        var id = await LastBillIdAsync();
        if (id is null) { SetStatus("No bill saved on this counter yet.", true); return; }
        // Print failures are shown in the status bar with the exception message.
        try { SetStatus("Reprint: " + await _voucherPrinter.PrintAsync(id.Value, false, true), false); }
        catch (Exception ex) { SetStatus("Not printed: " + ex.Message, true); }
    }

    /// <summary>Opens sharing for the last saved or opened bill.</summary>
    [RelayCommand]
    public async Task ShareLastBill()
    {
        // A missing id stops here with a status and does not throw.
        var id = _lastBillId ?? await LastBillIdAsync();
        if (id is null) { SetStatus("No bill saved on this counter yet.", true); return; }
        try { await _voucherPrinter.OpenShareAsync(id.Value, true); }
        catch (Exception ex) { SetStatus("Could not send: " + ErpApi.Friendly(ex), true); }
    }

    [RelayCommand]
    public async Task ShowLastBill()
    {
        var id = await LastBillIdAsync();
        if (id is null) { SetStatus("No bill saved on this counter yet.", true); return; }
        // ShowBillAsync opens the bill found by LastBillIdAsync.
        await ShowBillAsync(id.Value);
    }

    /// <summary>
    /// The last bill this counter touched. Falls back to the counter's
    /// latest register bill, so "Reprint last" always has a target.
    /// </summary>
    private async Task<Guid?> LastBillIdAsync()
    {
        // A bill touched in this session wins. Otherwise the latest voucher of the selected type
        // is fetched, and a missing type or a failed call gives null.
        if (_lastBillId is not null) return _lastBillId;
        if (SelectedVoucherType is null) return null;
        try { return (await _client.Vouchers.GetLatestAsync(_companyId, SelectedVoucherType.Id))?.Id; }
        catch { return null; }
    }

    // ── Bill registers — browse, search, recall and reprint existing bills ─
    /// <summary>The bill-list / day-book console (created on first use).</summary>
    public BillListViewModel BillList
    {
        get
        {
            // The console is created once and reused, so its handlers are attached only once.
            if (_billList is not null) return _billList;
            _billList = new BillListViewModel(_client)
            {
                PrintMany = (ids, preview) => _voucherPrinter.PrintManyAsync(ids, preview, true),
                ShareBill = id => _voucherPrinter.OpenShareAsync(id, true),
            };
            // Opening a bill from the list is fire-and-forget; the returned task is discarded.
            _billList.BillOpened += id => _ = ShowBillAsync(id);
            _billList.PropertyChanged += (_, e) =>
            {
                // Forwards the console's IsOpen change so bindings on IsBillListOpen refresh.
                if (e.PropertyName == "IsOpen") OnPropertyChanged(nameof(IsBillListOpen));
            };
            return _billList;
        }
    }

    /// <summary>E-invoice / QR / e-way bill guidance.</summary>
    public EComplianceViewModel Compliance
    {
        get
        {
            if (_compliance is not null) return _compliance;
            // Built on first use and reused, like BillList.
            _compliance = new EComplianceViewModel(_client);
            _compliance.PropertyChanged += (_, e) =>
            {
                // Forwards IsOpen so bindings on IsComplianceOpen refresh.
                if (e.PropertyName == "IsOpen") OnPropertyChanged(nameof(IsComplianceOpen));
            };
            return _compliance;
        }
    }

    /// <summary>
    /// Both read false while their console has not been created yet.
    /// </summary>
    public bool IsBillListOpen => _billList?.IsOpen == true;
    public bool IsComplianceOpen => _compliance?.IsOpen == true;

    public event Action<Guid>? RequestOpenVoucher;

    [RelayCommand]
    public async Task OpenBillList()
    {
        // Other panels are closed first, so the bill list opens alone.
        ClosePanels();
        await BillList.OpenAsync(_companyId, SelectedVoucherType?.Id, (SelectedVoucherType?.Name ?? "POS") + " - bill list");
    }

    // ── Column order ───────────────────────────────────────────────────────

    /// <summary>Moved columns keep their position across sessions.</summary>
    public event Action? ColumnOrderChanged;

    private void ApplyColumnOrder(IReadOnlyList<int> order, bool save)
    {
        // The order is a list of indexes into MovableColumns. The event fires even when the order
        // is not saved, so the view always re-lays its columns.
        ColumnOrder.Clear();
        foreach (var index in order) ColumnOrder.Add(MovableColumns[index]);
        if (save) _settings.Set("POS.Columns.Order", Core.Settings.ColumnOrder.Format(order));
        ColumnOrderChanged?.Invoke();
    }

    /// <summary>
    /// Maps each displayed column back to its index in MovableColumns, the same form
    /// ApplyColumnOrder accepts.
    /// </summary>
    private List<int> CurrentOrder() =>
        ColumnOrder.Select(c => MovableColumns.ToList().IndexOf(c)).ToList();

    [RelayCommand]
    public void MoveColumnLeft(PosColumnEntry entry) => MoveColumn(entry, -1);

    [RelayCommand]
    public void MoveColumnRight(PosColumnEntry entry) => MoveColumn(entry, +1);

    private void MoveColumn(PosColumnEntry? entry, int step)
    {
        if (entry is null) return;
        // from is the entry's index in MovableColumns, not its place in the current order.
        // ColumnOrder.Move receives both together with the step.
        var from = MovableColumns.ToList().IndexOf(entry);
        if (from < 0) return;
        ApplyColumnOrder(Core.Settings.ColumnOrder.Move(CurrentOrder(), from, step), save: true);
    }

    [RelayCommand]
    public void ResetColumnOrder() => ApplyColumnOrder(MovableNumbers, save: true);

    [RelayCommand]
    public void ShowAllColumns()
    {
        ShowBarcodeColumn = ShowHsnColumn = ShowMrpColumn = ShowStockColumn = ShowDescriptionColumn = true;
        ShowUnitColumn = ShowRateColumn = ShowDiscountColumn = ShowDiscountValueColumn = ShowGstColumn = true;
        ShowInclusiveRateColumn = ShowTaxableColumn = ShowTaxAmountColumn = ShowAmountColumn = true;
    }

    private void LoadColumns()
    {
        // While _loadingColumns is set, SaveColumn writes nothing, so values read from settings
        // are not written back. The finally block clears the flag even if a read throws.
        _loadingColumns = true;
        try
        {
            // The second argument is the visibility used when nothing is stored.
            ShowBarcodeColumn = Setting("Barcode", false);
            ShowHsnColumn = Setting("Hsn", false);
            ShowMrpColumn = Setting("Mrp", false);
            ShowUnitColumn = Setting("Unit", true);
            ShowRateColumn = Setting("Rate", true);
            ShowDiscountColumn = Setting("Discount", true);
            ShowDiscountValueColumn = Setting("DiscountValue", false);
            ShowGstColumn = Setting("Gst", true);
            ShowTaxableColumn = Setting("Taxable", false);
            ShowTaxAmountColumn = Setting("TaxAmount", false);
            ShowDescriptionColumn = Setting("Description", false);
            ShowStockColumn = Setting("Stock", false);
            ShowInclusiveRateColumn = Setting("InclusiveRate", false);
            ShowAmountColumn = Setting("Amount", true);
        }
        finally { _loadingColumns = false; }
        // An order saved from a number the column list no longer defines must not
        // cost the customer his whole arrangement - Parse drops what it cannot use.
        ApplyColumnOrder(Core.Settings.ColumnOrder.Parse(_settings.Get<string>("POS.Columns.Order"), MovableNumbers), save: false);
    }

    private void SaveColumn(string name, bool value)
    {
        // Each flag is stored under ColumnKey plus its name, and skipped while loading.
        if (!_loadingColumns) _settings.Set(ColumnKey + name, value);
    }

    [RelayCommand]
    public void ResetColumns()
    {
        // These defaults match the ones LoadColumns falls back to. Column order is not touched.
        ShowBarcodeColumn = ShowHsnColumn = ShowMrpColumn = ShowStockColumn
            = ShowDescriptionColumn = ShowInclusiveRateColumn = ShowDiscountValueColumn
            = ShowTaxableColumn = ShowTaxAmountColumn = false;
        ShowUnitColumn = ShowRateColumn = ShowDiscountColumn = ShowGstColumn = ShowAmountColumn = true;
    }

    // ── Grow the Contacts list from billing - a new phone number is a new contact
    private async Task SaveContactAsync(string name, string phone)
    {
        try
        {
            // The search is by phone, but only an exact PhoneNumber match counts as existing;
            // anything else leads to a create.
            var existing = await _client.Contacts.GetAllAsync(_companyId, phone);
            if (existing.Any(c => c.PhoneNumber == phone)) return;
            await _client.Contacts.CreateAsync(_companyId, new CreateContactCommand(
                _companyId, name, phone, null, "Added at POS counter",
                LinkedLedgerId: null, OptInMarketing: false));
        }
        catch { /* saving a contact must never disturb billing */ }
    }

    [RelayCommand]
    public void HoldCurrentBill()
    {
        if (CartItems.Count == 0) { SetStatus("Nothing to hold.", true); return; }
        var totals = CurrentTotals();
        // totals.Lines is indexed by cart position, so CurrentTotals must return lines in cart
        // order. The discount stored is HoldDiscountPercent, which comes back on recall as
        // DiscountPercent.
        var held = CartItems.Select((c, i) => new PosHeldCartItem(
            c.StockItemId, c.ItemName, c.Barcode, c.Quantity, c.Rate, c.HoldDiscountPercent, c.TaxPercent, totals.Lines[i].Total,
            c.UnitSymbol, c.AlternateUnitSymbol, c.AlternateUnitConversionFactor, c.HasAlternateUnit, c.UseAlternateUnit));
        var billId = _heldBills.HoldBill(CustomerName, CustomerPhone, held, $"Held at {DateTime.Now:t}");
        HeldBillsCount = _heldBills.Count;
        // After holding, the screen returns to a walk-in state: empty cart, "Cash Customer", no
        // phone and no bill discount.
        CartItems.Clear();
        CustomerName = "Cash Customer";
        CustomerPhone = string.Empty;
        BillDiscountPercent = 0;
        RecalculateTotals();
        RefreshHeldList();
        // The ticket shown is the first six characters of the held bill's Guid, upper-cased.
        SetStatus($"Bill held (ticket {billId.ToString()[..6].ToUpperInvariant()}). Ready for the next customer.", false);
    }

    [RelayCommand]
    public void RefreshHeldList()
    {
        HeldList.Clear();
        // The list is rebuilt from _heldBills each time, and the count is taken from the store,
        // not from the list.
        foreach (var bill in _heldBills.GetHeldBills()) HeldList.Add(bill);
        HeldBillsCount = _heldBills.Count;
    }

    [RelayCommand]
    public void ShowHeldBills()
    {
        RefreshHeldList();
        // With nothing held, the panel stays shut and only a status is shown.
        if (HeldList.Count == 0) { SetStatus("No bills on hold.", false); return; }
        IsHeldOpen = true;
    }

    [RelayCommand]
    public void RecallBill(PosHeldBill? bill)
    {
        if (bill is null) return;
        // Recall never merges into a cart that already has items.
        if (CartItems.Count > 0)
        {
            SetStatus("Finish or hold the current bill before recalling another.", true);
            return;
        }
        // RecallBill can return null, and nothing changes in that case.
        var held = _heldBills.RecallBill(bill.Id);
        if (held is null) return;
        CustomerName = held.CustomerName ?? "Cash Customer";
        CustomerPhone = held.CustomerPhone ?? string.Empty;
        foreach (var item in held.Items)
        {
            var stock = new PosCartLineItem
            {
                StockItemId = item.StockItemId,
                ItemName = item.StockItemName,
                Barcode = item.Barcode,
                Unit = CachedItems.FirstOrDefault(i => i.Id == item.StockItemId)?.UnitSymbol ?? "Pcs",
                Hsn = CachedItems.FirstOrDefault(i => i.Id == item.StockItemId)?.HsnCode,
                Mrp = CachedItems.FirstOrDefault(i => i.Id == item.StockItemId)?.Mrp,
                StockInHand = CachedItems.FirstOrDefault(i => i.Id == item.StockItemId)?.CurrentStockQty,
                Quantity = item.Quantity,
                Rate = item.Rate,
                DiscountPercent = item.DiscountPercent,
                TaxPercent = item.TaxPercent,
                UnitSymbol = item.UnitSymbol,
                AlternateUnitSymbol = item.AlternateUnitSymbol,
                AlternateUnitConversionFactor = item.AlternateUnitConversionFactor,
                HasAlternateUnit = item.HasAlternateUnit,
                UseAlternateUnit = item.UseAlternateUnit,
            };
            // Each recalled line is subscribed so later edits recompute the totals.
            stock.PropertyChanged += (_, _) => RecalculateTotals();
            CartItems.Add(stock);
        }
        IsHeldOpen = false;
        RecalculateTotals();
        RefreshHeldList();
        SetStatus($"Recalled held bill with {CartItems.Count} items.", false);
    }

    [RelayCommand]
    public void ToggleSettings()
    {
        IsSettingsOpen = !IsSettingsOpen;
        // Printers are reloaded each time the panel opens, and the paper properties are raised so
        // the panel shows current values.
        if (IsSettingsOpen)
        {
            _ = LoadPrintersAsync();
            OnPropertyChanged(nameof(Paper58mm));
            OnPropertyChanged(nameof(PaperText));
        }
    }

    [RelayCommand]
    public void ToggleHelp()
    {
        IsHelpOpen = !IsHelpOpen;
    }

    [RelayCommand]
    public void SalesReturn()
    {
        RequestSalesReturn?.Invoke();
    }

    [RelayCommand]
    public void OpenShift()
    {
        RequestOpenShift?.Invoke();
    }

    [RelayCommand]
    public void ClosePanels()
    {
        // Closes every overlay, including the bill list and bill view when open.
        IsHelpOpen = IsSettingsOpen = IsHeldOpen = IsLookupOpen = IsTenderDialogOpen = false;
        if (_billList?.IsOpen == true) _billList.Close();
        if (IsBillViewOpen) CloseBillView();
    }

    public bool HasEnteredData => CartItems.Count > 0;

    /// <summary>The open bill in the cart - nothing else on POS can be lost.</summary>
    public bool HasUnsavedChanges => !IsClosing && HasEnteredData;

    public void DiscardChanges()
    {
        // Marks the screen as closing without clearing the cart.
        IsExitConfirmOpen = false;
        IsClosing = true;
    }

    public string UnsavedChangesText =>
        $"The POS bill on screen ({CartItems.Count} item(s)) is not saved. Leave it and lose it? (Esc keeps it; F5 holds a bill for later.)";

    public bool ReturnAfterDiscard => false;

    public bool IsClosing { get; set; }

    [RelayCommand]
    public void DismissExitConfirm()
    {
        IsExitConfirmOpen = false;
    }

    [RelayCommand]
    public void ConfirmExit()
    {
        IsExitConfirmOpen = false;
        ForceClose();
    }

    [RelayCommand]
    public void Back()
    {
        // Back and Close behave the same: ask first while the cart has items, otherwise close at
        // once.
        if (HasEnteredData)
        {
            IsExitConfirmOpen = true;
            return;
        }
        ForceClose();
    }

    [RelayCommand]
    public void Close()
    {
        if (HasEnteredData)
        {
            IsExitConfirmOpen = true;
            return;
        }
        ForceClose();
    }

    public void ForceClose()
    {
        // IsClosing is set first, so HasUnsavedChanges is false while panels close and
        // RequestClose runs.
        IsClosing = true;
        ClosePanels();
        ClearSuggestions();
        RequestClose?.Invoke();
    }

    /// <summary>
    /// Covers every overlay, including the lazily created consoles and the bill view.
    /// </summary>
    private bool AnyPanelOpen => IsLookupOpen || IsHeldOpen || IsSettingsOpen || IsHelpOpen || IsTenderDialogOpen || IsBillListOpen || IsComplianceOpen || IsBillViewOpen;
}
