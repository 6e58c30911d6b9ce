/*
 * Holds the POS counter's bindable state: the bill-view panel, cart, customer and tender fields,
 * lookup lists and column visibility. It also wires the injected client, settings, held-bill,
 * raw-printer and voucher-printer services, and handles creating customers and items without
 * leaving the screen. Key handlers and relay commands act on fields shared across the class, such
 * as _billViewId, _companyId, CachedItems, PartyChoices and _ledgerById. After a save,
 * PrintAfterSave picks a mode from the stored setting and hands the printing to a background task.
 * That task reports any miss back on the UI thread through NotifyNotPrinted, which updates the
 * status line and raises RequestNotification.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Pos;
using ElraTro.Desktop.Core.Printing;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.App.Views;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Inventory.RateHistory;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Domain.Entities.Accounting;

namespace ElraTro.Desktop.App.ViewModels;

public partial class PosBillingViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ISpotAlterHost
{
    [ObservableProperty] private string _billViewNumber = string.Empty;
    [ObservableProperty] private string _billViewDate = string.Empty;
    [ObservableProperty] private string _billViewType = string.Empty;
    [ObservableProperty] private string _billViewCustomer = string.Empty;
    public ObservableCollection<PosBillViewLine> BillViewLines { get; } = new();
    public ObservableCollection<PosBillViewPayment> BillViewPayments { get; } = new();

    [RelayCommand]
    public async Task ShareViewedBill()
    {
        // Nothing happens while no bill is shown or while it is still loading. A send failure
        // becomes a bill-view error message instead of propagating.
        if (_billViewId is not { } id || IsBillViewLoading) return;
        try { await _voucherPrinter.OpenShareAsync(id, true); }
        catch (Exception ex) { SetBillViewMessage("Could not send: " + ErpApi.Friendly(ex), true); }
    }

    [RelayCommand]
    public void EditViewedBill()
    {
        if (_billViewId is not { } id || IsBillViewLoading) return;
        // Opening the voucher is refused while the cart has any line, so the cashier must save or
        // hold first. If nothing subscribes to RequestOpenVoucher, the call does nothing.
        if (CartItems.Count > 0) { SetBillViewMessage("A bill is being keyed in on the counter. Save it or hold it (F5) first, then edit this bill.", true); return; }
        RequestOpenVoucher?.Invoke(id);
    }

    public void ReturnedFromVoucher()
    {
        // Both reloads are fire-and-forget. Today's captions refresh, and the bill panel reloads
        // the same voucher only if it is still open, so edits made in the voucher show up.
        _ = RefreshTodayAsync();
        if (IsBillViewOpen && _billViewId is { } id) _ = ShowBillAsync(id);
    }

    private string _storeName = "ElraTro Store";

    private bool HandleBillViewKey(Key key, KeyModifiers modifiers)
    {
        // Requires exactly Control, so Ctrl+Shift+P or Ctrl+Alt+P does not match.
        var ctrl = modifiers == KeyModifiers.Control;
        if (key == Key.Escape) { CloseBillView(); return true; }
        if (ctrl && key == Key.P) { PrintViewedBill(); return true; }
        if (ctrl && key == Key.E) { EditViewedBill(); return true; }
        if (modifiers == KeyModifiers.Alt && key == Key.W) { ShareViewedBill(); return true; }
        // F8 prints like Ctrl+P.
        if (key == Key.F8) PrintViewedBill();
        // Every key returns true, unmatched ones included, so while the bill view is open no
        // keystroke reaches the billing keys behind it.
        return true;
    }

    /// <summary>
    /// Recomputed from the current settings on each read.
    /// </summary>
    public bool CanChangePrintRules => PrintRules.CanChange(_settings);

    public string PrintRulesLockedText => "Locked by your role. The Owner or an Administrator can allow it under Users & Roles › your role › \"Set / alter rules for print voucher before saving\" (sign in again after the change).";

    [ObservableProperty] private string _barcodeInput = string.Empty;
    public ObservableCollection<StockItemDto> ScanSuggestions { get; } = new();
    [ObservableProperty] private string _customerName = "Cash Customer";
    [ObservableProperty] private string _customerPhone = string.Empty;
    /// <summary>
    /// One declaration yields three generated properties: CardReference, UpiReference and
    /// ChequeReference.
    /// </summary>
    [ObservableProperty] private string _cardReference = string.Empty, _upiReference = string.Empty, _chequeReference = string.Empty;
    /// <summary>
    /// Each slot is fixed to its own credit kind, one for sales returns and one for exchanges.
    /// </summary>
    public CreditTenderSlot PosReturn { get; } = new(CreditReferenceKind.SalesReturn);
    public CreditTenderSlot PosExchange { get; } = new(CreditReferenceKind.Exchange);
    [ObservableProperty] private string _couponCode = string.Empty;
    public ObservableCollection<LedgerChoice> PartyChoices { get; } = new();
    public ObservableCollection<LedgerChoice> AnyLedgerChoices { get; } = new();
    /// <summary>
    /// CreateParty adds each new customer here, and the values are passed to CreateLedgerAsync on
    /// the next creation.
    /// </summary>
    private Dictionary<Guid, LedgerDto> _ledgerById = new();
    [ObservableProperty] private string _counterNumber = "01";
    [ObservableProperty] private string _statusMessage = "Scan a barcode or type an item name and press Enter.";
    [ObservableProperty] private string _activeShiftInfo = "Checking shift...";
    [ObservableProperty] private string _cashierName = string.Empty;
    public ObservableCollection<PosCartLineItem> CartItems { get; } = new();

    public ObservableCollection<PosHeldBill> HeldList { get; } = new();
    public ObservableCollection<StockItemDto> LookupResults { get; } = new();
    public ObservableCollection<VoucherTypeChoice> VoucherTypeChoices { get; } = new();
    public ObservableCollection<LedgerChoice> LedgerChoices { get; } = new();
    public ObservableCollection<LedgerChoice> TaxLedgerChoices { get; } = new();
    public ObservableCollection<LedgerChoice> PaymentLedgerChoices { get; } = new();
    public ObservableCollection<string> Printers { get; } = new();
    /// <summary>
    /// Only this class can replace the list, but OpenNewItem appends to it directly.
    /// </summary>
    public List<StockItemDto> CachedItems { get; private set; } = new();

    [ObservableProperty] private string _lastBillCaption = "No bill yet today";
    [ObservableProperty] private string _todayCaption = "0 bills";
    private DateTime _itemsRefreshedAt = DateTime.MinValue;
    private ItemHistoryRates _historyRates = ItemHistoryRates.Empty;
    private CustomerSlabRates _partySlab = CustomerSlabRates.None;
    private IReadOnlyDictionary<Guid, PartyLastRateDto> _partyRates = new Dictionary<Guid, PartyLastRateDto>();
    [ObservableProperty] private string _lookupSearch = string.Empty;
    [ObservableProperty] private bool _showUnitColumn = true;
    [ObservableProperty] private bool _showRateColumn = true;
    [ObservableProperty] private bool _showDiscountColumn = true;
    [ObservableProperty] private bool _showGstColumn = true;
    [ObservableProperty] private bool _showAmountColumn = true;
    /// <summary>
    /// Starts in the MovableColumns order; the constructor calls LoadColumns after the services are
    /// stored.
    /// </summary>
    public ObservableCollection<PosColumnEntry> ColumnOrder { get; } = new(MovableColumns);

    public PosBillingViewModel(IElraTroClient client, ISettingsStore settings, IHeldBillsManager heldBills, IRawPrinter rawPrinter, VoucherPrinter voucherPrinter)
    {
        _voucherPrinter = voucherPrinter;
        _client = client;
        _settings = settings;
        _heldBills = heldBills;
        _rawPrinter = rawPrinter;
        // Read once at construction and not re-read here.
        HeldBillsCount = _heldBills.Count;
        // A missing setting gives an empty cashier name, never null.
        CashierName = _settings.Get<string>("CurrentUserFullName", (string?)null) ?? string.Empty;
        LoadColumns();
    }

    /// <summary>
    /// Create a customer right inside this screen - typed into the Party box, turned "+ Create...". It appears at once and is the customer on the bill.
    /// </summary>
    [RelayCommand]
    public async Task CreateParty(object? request)
    {
        // A company must be open before any ledger can be created.
        if (_companyId == Guid.Empty) { SetStatus("No company is open.", true); return; }
        var typed = (request as SearchCreateRequest)?.Text;
        // Picks the starting name. Text typed in the search box wins; otherwise the current
        // customer name is used unless it is still the "Cash Customer" placeholder; otherwise
        // null. For example, blank search text with CustomerName "Walk-in" gives "Walk-in".
        typed = !string.IsNullOrWhiteSpace(typed) ? typed
            : (!string.IsNullOrWhiteSpace(CustomerName) && CustomerName != "Cash Customer" ? CustomerName : null);
        // The ledger goes under "Sundry Debtors", and the phone is passed only when one is typed.
        var created = await QuickMasterWindow.CreateLedgerAsync(_client, _companyId, typed, "Sundry Debtors", _ledgerById.Values, "New customer",
            string.IsNullOrWhiteSpace(CustomerPhone) ? null : CustomerPhone);
        // A null result leaves every list and the selected party unchanged.
        if (created is null) return;

        _ledgerById[created.Id] = created;
        var choice = new LedgerChoice(created.Id, created.Name, created.AccountGroupName);
        // The scan starts at index 1, so the first entry keeps its place, and moves forward while
        // names sort before the new one, ignoring case. With [first, "Apex", "Zenith"], inserting
        // "Mint" passes Apex (at=2) and stops at Zenith.
        var at = 1; while (at < PartyChoices.Count && string.Compare(PartyChoices[at].Name, choice.Name, StringComparison.OrdinalIgnoreCase) < 0) at++;
        // Math.Min covers an empty list: at stays 1, but the insert goes to 0.
        PartyChoices.Insert(Math.Min(at, PartyChoices.Count), choice);
        // Appended unsorted, and only when that list is already loaded and lacks the id.
        if (AnyLedgerChoices.Count > 0 && AnyLedgerChoices.All(l => l.Id != choice.Id)) AnyLedgerChoices.Add(choice);
        PartyLedger = choice;
        SetStatus($"Customer \"{created.Name}\" created and selected.");
    }

    /// <summary>True when the bill is sized for 58 mm paper, false for 80 mm - set under Settings › Printer Configuration › POS Layout.</summary>
    public bool Paper58mm => CompanyPrintProfiles.Resolve(_settings, "POS").Layout == PrintLayout.Pos58mm;

    /// <summary>True when this counter's POS profile prints the bill on a page printer, sized to its real paper.</summary>
    public bool PosPrintsOnPages => CompanyPrintProfiles.Resolve(_settings, "POS").IsPagePrinter;

    /// <summary>
    /// Item1 is the first element of the profile's Paper tuple.
    /// </summary>
    public string PaperText => PosPrintsOnPages
        ? $"Paper {CompanyPrintProfiles.Resolve(_settings, "POS").Paper.Item1} - bills print as the full invoice, fitted to the page (Settings › Printer Configuration › POS)"
        : $"Paper {(Paper58mm ? "58 mm" : "80 mm")} - set in Settings › Printer Configuration › POS";

    /// <summary>What happens right after ENTER saves a bill: just a message on screen, the chosen format sent to the printer, or a preview of the exact printed page. F8 reprints the last bill in whatever way is chosen.</summary>
    public string AfterSaveMode
    {
        get
        {
            // Any stored value not in AfterSaveModes, or none at all, reads as the first mode.
            var stored = _settings.Get<string>("Pos.AfterSave", (string?)null);
            return stored is not null && AfterSaveModes.Contains(stored) ? stored : AfterSaveModes[0];
        }
        // The setter stores any value; the getter's fallback is what keeps reads within
        // AfterSaveModes.
        set { _settings.Set("Pos.AfterSave", value); OnPropertyChanged(); }
    }

    /// <summary>Runs entirely in the background so ENTER never waits on the printer. The message is updated to what actually ended up - a miss raises both the status line and a popup.</summary>
    private string PrintAfterSave(Guid voucherId, string billNumber, byte[] receipt)
    {
        // The mode is the index into AfterSaveModes.
        var mode = Array.IndexOf(AfterSaveModes.ToArray(), AfterSaveMode);
        // A page printer gets the full invoice instead of the on-screen-only or thermal receipt default.
        if (PosPrintsOnPages && mode is -1 or 0) mode = 1;

        // Modes 1 and 2 go through the voucher printer on a pool thread, and mode 2 opens a
        // preview instead. The returned text is appended to the save message right away, before
        // the outcome is known.
        if (mode is 1 or 2)
        {
            var preview = mode == 2;
            _ = Task.Run(async () =>
            {
                try { await _voucherPrinter.PrintAsync(voucherId, preview, true, null); }
                catch (Exception ex) { NotifyNotPrinted(billNumber, ex.Message); }
            });
            return preview ? " Preview opening..." : " Printing...";
        }

        // Mode 3 prints nothing now.
        if (mode == 3) return " Not printed (F8 prints it).";
        // The remaining case, mode 0, sends the raw receipt bytes and needs a receipt printer
        // chosen.
        if (string.IsNullOrWhiteSpace(ReceiptPrinter))
        {
            NotifyNotPrinted(billNumber, "no receipt printer is chosen - pick one in Counter settings (F11)");
            return " Receipt not printed: choose a receipt printer in Counter settings (F11), then F8.";
        }

        // The printer name is captured before the task starts, so a later change of ReceiptPrinter
        // does not redirect this job.
        var printer = ReceiptPrinter;
        _ = Task.Run(() =>
        {
            var problem = RawPrint(printer, receipt);
            if (problem is not null) NotifyNotPrinted(billNumber, problem);
        });
        return " Printing receipt...";
    }

    /// <summary>
    /// Tells the cashier a printed bill went missing. The status line alone is not enough - this screen stays up through rings, so nobody is always looking at that line.
    /// </summary>
    private void NotifyNotPrinted(string billNumber, string reason)
    {
        // Callers run on background tasks, so the status change and the event are marshalled onto
        // the UI thread, where bound properties are updated.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // The reason is placed before ". Fix", which is why RawPrint trims its trailing
            // period.
            var message = $"Bill {billNumber} is saved but was not printed: {reason}. Fix the printer (Counter settings F11 / Printer Configuration), then press F8 to print it.";
            SetStatus(message, error: true);
            RequestNotification?.Invoke("Not printed", message, true);
        });
    }

    /// <summary>
    /// Sends raw bytes to the thermal printer and returns the reason on a miss, or null when the spool took it.
    /// </summary>
    private string? RawPrint(string printer, byte[] bytes)
    {
        // Unsupported platforms get a reason back and nothing is sent.
        if (!_rawPrinter.IsSupported) return "receipt printing works on Windows only";
        try
        {
            _rawPrinter.Print(printer, bytes, "ElraTro Receipt");
            return null;
        }
        catch (Exception ex) { return ex.Message.TrimEnd('.'); }
    }

    public event Action? RequestClose;
    public event Action? RequestSalesReturn;
    public event Action? RequestOpenShift;

    public event Action<string, string, bool>? RequestNotification;

    [RelayCommand]
    public async Task OpenNewItem()
    {
        // The busy flag stops a second item form from opening while one is awaited; finally clears
        // it even after an error.
        if (_newItemBusy) return;
        if (_companyId == Guid.Empty) { SetStatus("No company is open.", true); return; }
        // Every other overlay is closed before the form opens.
        IsHelpOpen = IsSettingsOpen = IsHeldOpen = IsLookupOpen = IsTenderDialogOpen = false;
        var typed = BarcodeInput?.Trim() ?? string.Empty;
        // All-digit input is passed as the barcode and anything else as the name. "8901234"
        // becomes a barcode, "tea" a name, and empty input a blank name with no barcode.
        var isBarcode = typed.Length > 0 && typed.All(char.IsDigit);

        _newItemBusy = true;
        try
        {
            var created = await QuickMasterWindow.CreateItemAsync(_client, _companyId,
                isBarcode ? null : typed,
                CachedItems, isBarcode ? typed : null);
            var item = created;
            if (item is null) return;
            // The new item is cached only if its id is not already there, so the cache holds no
            // duplicates.
            if (CachedItems.All(c => c.Id != item.Id)) CachedItems.Add(item);
            AddItemToCart(item, 1);
            BarcodeInput = string.Empty;
            SetStatus($"Item \"{item.Name}\" created and added to the bill.");
        }
        catch (Exception ex) { SetStatus("Could not open the item form: " + ErpApi.Friendly(ex), true); }
        finally { _newItemBusy = false; }
    }

    [RelayCommand]
    public void ClearSuggestions()
    {
        ScanSuggestions.Clear();
        HasScanSuggestions = false;
        SelectedScanSuggestion = null;
    }

    [RelayCommand]
    public void SelectNextSuggestion()
    {
        if (ScanSuggestions.Count == 0) return;
        // With no selection the index is -1, so "next" selects the first suggestion. It stops at
        // the last one, with no wrap-around.
        var idx = SelectedScanSuggestion is not null ? ScanSuggestions.IndexOf(SelectedScanSuggestion) : -1;
        if (idx < ScanSuggestions.Count - 1) SelectedScanSuggestion = ScanSuggestions[idx + 1];
    }

    [RelayCommand]
    public void SelectPreviousSuggestion()
    {
        if (ScanSuggestions.Count == 0) return;
        // With no selection the index is 0, so "previous" leaves the selection unchanged.
        var idx = SelectedScanSuggestion is not null ? ScanSuggestions.IndexOf(SelectedScanSuggestion) : 0;
        if (idx > 0) SelectedScanSuggestion = ScanSuggestions[idx - 1];
    }

    [RelayCommand]
    public void PickScanSuggestion(StockItemDto? item)
    {
        // An explicitly passed item wins over the highlighted suggestion.
        var target = item ?? SelectedScanSuggestion;
        if (target is null) return;
        
        var input = BarcodeInput?.Trim() ?? string.Empty;
        var qty = 1.0m;
        var starIndex = input.IndexOf('*');
        // A quantity prefix before '*' sets the quantity, so "3*milk" adds 3. A star at index 0,
        // an unparseable prefix or a value of zero or less keeps 1. Parsing follows the current
        // culture.
        if (starIndex > 0 && decimal.TryParse(input.Substring(0, starIndex), out var parsed) && parsed > 0)
        {
            qty = parsed;
        }

        AddItemToCart(target, qty);
        BarcodeInput = string.Empty;
        ClearSuggestions();
        SetStatus($"Added {qty:0.##} x {target.Name}.");
    }

    /// <summary>
    /// A party whose id is Guid.Empty counts as no party.
    /// </summary>
    public bool HasParty => PartyLedger is not null && PartyLedger.Id != Guid.Empty;

    /// <summary>
    /// The N format writes the id as 32 hex digits without hyphens, so each company gets its own
    /// "pos.&lt;id&gt;.&lt;name&gt;" keys.
    /// </summary>
    private string SettingKey(string name) => $"pos.{_companyId:N}.{name}";

    private void SetStatus(string message, bool error = false)
    {
        StatusMessage = message;
        // Every call sets IsError, so a plain message also clears an earlier error state.
        IsError = error;
    }
}
