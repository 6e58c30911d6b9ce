using System.Collections.ObjectModel;
using System.Net;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.Core.Sharing;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.App.Views;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Application.Features.Vouchers.Quotations;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Quotations / Proforma invoices list + create/edit. A quotation is saved as a
/// Sales Order voucher with an optional validity date; once accepted it is converted
/// with the existing "Process Sales Orders" workflow.
/// </summary>
public partial class QuotationsViewModel : ViewModelBase, ISpotAlterHost
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    private Guid _idempotencyKey = Guid.NewGuid();

    /// <summary>Raised after a quotation has been converted, with the new document's
    /// id — the shell opens it on Voucher Entry.</summary>
    public event Action<Guid>? RequestOpenVoucher;

    public QuotationsViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;

        var today = DateTime.Today;
        // The financial year starts on 1 April. For example, 15 Feb 2025 gives 1 Apr 2024, and 10
        // Apr 2025 gives 1 Apr 2025.
        var fyStart = today.Month >= 4 ? today.Year : today.Year - 1;
        ListFrom = new DateTimeOffset(new DateTime(fyStart, 4, 1));
        ListTo = new DateTimeOffset(today);

        // Adding or removing rows recalculates totals. Edits inside a row go through each row's
        // Changed event, which NewRow wires up.
        Lines.CollectionChanged += (_, _) => RecalculateTotals();
    }

    /// <summary>
    /// With no active company this is Guid.Empty; the commands that reach the server check for that
    /// first.
    /// </summary>
    private Guid CompanyId => _settings.Get<Guid?>("ActiveCompanyId", null) ?? Guid.Empty;

    private string Base => $"api/v1/companies/{CompanyId}/quotations";

    // List.
    public ObservableCollection<QuotationListItemDto> Quotations { get; } = [];

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private QuotationListItemDto? _selectedQuotation;
    [ObservableProperty] private DateTimeOffset? _listFrom;
    [ObservableProperty] private DateTimeOffset? _listTo;

    // Editor.
    [ObservableProperty] private bool _isEditorOpen;
    [ObservableProperty] private Guid? _editingVoucherId;
    partial void OnEditingVoucherIdChanged(Guid? value) => OnPropertyChanged(nameof(EditorTitle));

    [ObservableProperty] private string _documentNumber = string.Empty;
    partial void OnDocumentNumberChanged(string value) => OnPropertyChanged(nameof(EditorTitle));

    /// <summary>The editor header: "Quotation SV0025/25" when editing, "New quotation"
    /// while creating one.</summary>
    public string EditorTitle => EditingVoucherId.HasValue
        ? $"{DocumentTitle} {DocumentNumber}" : $"New {DocumentTitle}";

    [ObservableProperty] private string _documentTitle = "Quotation";
    partial void OnDocumentTitleChanged(string value) => OnPropertyChanged(nameof(EditorTitle));

    /// <summary>What this editor's document is titled on a printout and in sharing —
    /// "Quotation" or "Proforma Invoice". The document number and every layout
    /// setting are identical either way, so one editor serves both.</summary>
    public IReadOnlyList<string> Titles { get; } = ["Quotation", "Proforma Invoice"];
    [ObservableProperty] private CodeLabel? _printMode;

    /// <summary>
    /// How the printout shows the rates: each item's own rate, or the item lines with
    /// the rates left out and just the order total. Chosen per quotation and saved with it.
    /// </summary>
    public IReadOnlyList<CodeLabel> PrintModes { get; } =
    [
        new("ItemWise", "Item-wise rates"),
        new("SubtotalOnly", "Total only"),
    ];

    [ObservableProperty] private LedgerDto? _customer;
    partial void OnCustomerChanged(LedgerDto? value)
    {
        // Last-sale figures depend on the customer, so they are fetched again only when there are
        // rows to fill.
        if (Lines.Count > 0) _ = RefreshLastSalesAsync();
    }

    [ObservableProperty] private DateTimeOffset? _quoteDate;
    /// <summary>Optional.</summary>
    [ObservableProperty] private DateTimeOffset? _validUntil;
    [ObservableProperty] private decimal _globalMarginPercent = 10m;
    partial void OnGlobalMarginPercentChanged(decimal value)
    {
        // Every row receives the new overall margin; presumably rows with their own MarginPercent
        // keep it. The totals are then rebuilt once, not once per row.
        foreach (var line in Lines) line.GlobalMargin = value;
        RecalculateTotals();
    }

    /// <summary>The Subject line of the quotation.</summary>
    [ObservableProperty] private string? _subject;

    /// <summary>The opening line addressed to the customer.</summary>
    [ObservableProperty] private string? _greeting;

    /// <summary>The Terms &amp; conditions block of the printed quotation.</summary>
    [ObservableProperty] private string? _terms;

    /// <summary>The Bank details block of the printed quotation.</summary>
    [ObservableProperty] private string? _bankDetails;
    [ObservableProperty] private string? _narration;
    [ObservableProperty] private bool _isLocked;
    [ObservableProperty] private string? _lockReason;
    [ObservableProperty] private QuotationLineRow? _selectedLine;
    [ObservableProperty] private StockItemDto? _itemToAdd;
    partial void OnItemToAddChanged(StockItemDto? value)
    {
        if (value is null) return;
        // Fire-and-forget: the add runs in the background, and AddItemAsync clears ItemToAdd
        // afterwards so the same item can be picked again.
        _ = AddItemAsync(value);
    }
    /// <summary>The customer / item dropdowns, loaded when the editor opens.</summary>
    public ObservableCollection<LedgerDto> Customers { get; } = [];
    public ObservableCollection<StockItemDto> Items { get; } = [];
    public ObservableCollection<QuotationLineRow> Lines { get; } = [];

    // Ctrl+Enter — alter whichever master (customer / item) is focused.
    System.Windows.Input.ICommand ISpotAlterHost.SpotAlterCommand => SpotAlterCommand;

    public bool CanAlter(object? item) => item is LedgerDto or StockItemDto;

    [RelayCommand]
    public async Task SpotAlter(object? request)
    {
        // A search-alter request wraps the focused item; any other argument is taken as the item
        // itself.
        var document = request is SearchAlterRequest alter ? alter.Item : request;
        try
        {
            if (document is LedgerDto customer)
            {
                var changed = await QuickMasterWindow.AlterLedgerAsync(customer.Id, customer.Name);
                if (changed is null) return;
                VoucherEntryViewModel.ReplaceById(Customers, changed);
                if (Customer?.Id == changed.Id) Customer = changed;
                StatusMessage = $"Customer \"{changed.Name}\" altered.";
            }
            else if (document is StockItemDto item)
            {
                var changed = await QuickMasterWindow.AlterItemAsync(item.Id, item.Name);
                if (changed is null) return;
                VoucherEntryViewModel.ReplaceById(Items, changed);
                StatusMessage = $"Item \"{changed.Name}\" altered - lines added from now on use it.";
            }
            else StatusMessage = "Choose the customer or item first, then press Ctrl+Enter to alter it.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not open the master form: {ErpApi.Friendly(ex)}";
        }
    }

    /// <summary>
    /// Add a customer from the customer dropdown — the same <c>QuickMaster</c> form the
    /// voucher tabs use, created under Sundry Debtors and selected straight away.
    /// </summary>
    [RelayCommand]
    public async Task CreateCustomer(object? request)
    {
        if (CompanyId == Guid.Empty) return;

        var text = request is SearchCreateRequest create ? create.Text : null;
        var ledger = await QuickMasterWindow.CreateLedgerAsync(
            _client, CompanyId, text, "Sundry Debtors", Customers, "New customer");
        if (ledger is null) return;

        // The new ledger is added only if it is not already listed, which avoids a duplicate entry
        // when the shared form has already inserted it.
        if (Customers.All(c => c.Id != ledger.Id)) Customers.Add(ledger);
        Customer = ledger;
    }

    /// <summary>Add an item from the item dropdown — a stock item with the margin-based
    /// rate, selected straight away.</summary>
    [RelayCommand]
    public async Task CreateItem(object? request)
    {
        if (CompanyId == Guid.Empty) return;

        var text = request is SearchCreateRequest create ? create.Text : null;
        var item = await QuickMasterWindow.CreateItemAsync(_client, CompanyId, text, Items);
        if (item is null) return;

        if (Items.All(i => i.Id != item.Id)) Items.Add(item);
        ItemToAdd = item;
    }

    private async Task LoadMastersAsync()
    {
        // Masters are loaded once per view model; an empty list is treated as not yet loaded and
        // fetched again.
        if (Customers.Count == 0)
        {
            foreach (var c in (await _client.Ledgers.GetAllAsync(CompanyId, 1, 5000))
                     .Items.Where(l => l.IsActive).OrderBy(l => l.Name)) Customers.Add(c);
        }
        if (Items.Count == 0)
        {
            foreach (var i in (await _client.Inventory.GetStockItemsAsync(CompanyId))
                     .Where(i => i.IsActive).OrderBy(i => i.Name)) Items.Add(i);
        }

        // The company's defaults for new quotations — validity and the printed text.
        try
        {
            var settings = await ErpApi.GetAsync<QuotationSettingsDto>(_client.HttpClient, $"{Base}/settings");
            // A zero or negative validity from the server falls back to 15 days.
            DefaultValidityDays = settings.DefaultValidityDays > 0 ? settings.DefaultValidityDays : 15;
            DefaultSubject = settings.DefaultSubject;
            DefaultGreeting = settings.DefaultGreeting;
            _defaultBankLedgerId = settings.DefaultBankLedgerId;
        }
        catch
        {
            // Keep whatever the properties already hold.
        }

        await LoadTermsAsync();
    }

    private async Task LoadTermsAsync()
    {
        try
        {
            var templates = await ErpApi.GetAsync<List<QuotationTermTemplateDto>>(
                _client.HttpClient, $"{Base}/terms");
            TermTemplates.Clear();
            foreach (var t in templates) TermTemplates.Add(t);
        }
        catch
        {
            TermTemplates.Clear();
        }
    }

    // ---------- Commands ----------

    [RelayCommand]
    public async Task LoadAsync()
    {
        if (CompanyId == Guid.Empty)
        {
            ErrorMessage = "Open a company first.";
            return;
        }

        await RunAsync(async () =>
        {
            var from = ListFrom is { } f ? $"fromDate={f:yyyy-MM-dd}" : null;
            var to = ListTo is { } t ? $"toDate={t:yyyy-MM-dd}" : null;
            // Only the date bounds that are set go into the query; with neither set, the bare list
            // URL is used.
            var query = string.Join("&", new[] { from, to }.Where(v => v is not null));
            var path = query.Length == 0 ? Base : $"{Base}?{query}";

            var list = await ErpApi.GetAsync<List<QuotationListItemDto>>(_client.HttpClient, path);
            Quotations.Clear();
            foreach (var q in list) Quotations.Add(q);

            StatusMessage = $"{Quotations.Count} quotation(s).";
        });
    }

    /// <summary>
    /// Convert an accepted quotation. Its Sales Order goes through the standard
    /// sales-order processing, so the quotation becomes a real document in the chain.
    /// </summary>
    [RelayCommand]
    public async Task ConvertToInvoiceAsync(QuotationListItemDto? q)
    {
        q ??= SelectedQuotation;
        if (q is null) return;

        // Status is compared to the exact string "Open", so any other value, including a different
        // casing, blocks conversion.
        if (q.Status != "Open")
        {
            ErrorMessage = $"This quotation is {q.Status.ToLowerInvariant()} - only an open quotation can be converted.";
            return;
        }

        await RunAsync(async () =>
        {
            // The quotation's Sales Order goes through the standard conversion.
            var result = await _client.Vouchers.ProcessSalesOrderAsync(CompanyId, q.VoucherId);

            StatusMessage = $"{q.DocumentTitle} {q.VoucherNumber} converted to {result.NewVoucherTypeName} {result.NewVoucherNumber}.";
            // The list is reloaded before the new document is opened, so the converted quotation
            // already shows its new status.
            await LoadAsync();

            // Open the new document as soon as the work completes.
            RequestOpenVoucher?.Invoke(result.NewVoucherId);
        });
    }

    /// <summary>A fresh quotation — a new number is assigned only with the first save.</summary>
    [RelayCommand]
    public async Task NewQuotationAsync()
    {
        if (CompanyId == Guid.Empty)
        {
            ErrorMessage = "Open a company first.";
            return;
        }
        await RunAsync(async () =>
        {
            await LoadMastersAsync();
            // Clearing the details and taking a fresh key means the first save creates a new
            // voucher rather than repeating an earlier create.
            _details = null;
            _idempotencyKey = Guid.NewGuid();
            EditingVoucherId = null;
            _openedVoucher = null;
            DocumentNumber = string.Empty;
            DocumentTitle = "Quotation";
            PrintMode = PrintModes[0];
            Customer = null;
            QuoteDate = new DateTimeOffset(DateTime.Today);
            // Validity counts from today. With the 15-day default, 1 May gives 16 May.
            ValidUntil = new DateTimeOffset(DateTime.Today.AddDays(DefaultValidityDays));
            GlobalMarginPercent = 10m;
            // Seeded from the quotation defaults, but they are only text inside this
            // document from here on: editing them does not change the defaults.
            Subject = DefaultSubject;
            Greeting = DefaultGreeting;
            Terms = TermTemplates.FirstOrDefault(t => t.IsDefault)?.Body;
            BankDetails = await DefaultBankTextAsync();
            Narration = null;
            IsLocked = false;
            LockReason = null;
            Lines.Clear();
            RecalculateTotals();
            IsEditorOpen = true;
        });
    }

    private Guid? _defaultBankLedgerId;

    /// <summary>The Bank details block a new quotation starts from: when the defaults
    /// name a bank ledger it is written out in full, otherwise the company's own bank
    /// details.</summary>
    private async Task<string?> DefaultBankTextAsync()
    {
        try
        {
            if (_defaultBankLedgerId is Guid bankId)
            {
                // The bank ledger is looked up only among the loaded ledgers. If it is not there,
                // the company's own bank details are used.
                var ledger = Customers.FirstOrDefault(c => c.Id == bankId);
                if (ledger is not null)
                    return BankText(ledger.BankName ?? ledger.Name, ledger.BankAccountNumber,
                        ledger.BankIfsc, ledger.BankBranch);
            }

            var company = await _client.Companies.GetByIdAsync(CompanyId);
            return BankText(company.BankName, company.BankAccountNumber, company.BankIfsc, company.BankBranch);
        }
        catch
        {
            return null;
        }
    }

    private static string? BankText(string? name, string? account, string? ifsc, string? branch)
    {
        var lines = new[] { name, string.IsNullOrWhiteSpace(account) ? null : $"A/c No: {account}",
            string.IsNullOrWhiteSpace(ifsc) ? null : $"IFSC: {ifsc}",
            string.IsNullOrWhiteSpace(branch) ? null : $"Branch: {branch}" }
            .Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        // Empty parts are dropped. When nothing is left, null is returned so the block is not
        // printed at all.
        return lines.Count == 0 ? null : string.Join("\n", lines);
    }

    /// <summary>Open an existing quotation for editing or printing.</summary>
    [RelayCommand]
    public async Task OpenQuotationAsync(QuotationListItemDto? q)
    {
        q ??= SelectedQuotation;
        if (q is null) return;

        await RunAsync(async () =>
        {
            await LoadMastersAsync();

            var voucher = await _client.Vouchers.GetByIdAsync(CompanyId, q.VoucherId);
            var d = await ErpApi.GetAsync<QuotationDetailsDto>(_client.HttpClient, $"{Base}/{q.VoucherId}");

            _details = d;
            _openedVoucher = voucher;
            EditingVoucherId = d.VoucherId;
            DocumentNumber = d.VoucherNumber;
            DocumentTitle = string.IsNullOrWhiteSpace(d.DocumentTitle)
                ? "Quotation" : d.DocumentTitle;
            PrintMode = PrintModes.FirstOrDefault(p => p.Code == d.PrintMode) ?? PrintModes[0];
            Customer = Customers.FirstOrDefault(c => c.Id == voucher.PartyLedgerId);
            QuoteDate = new DateTimeOffset(d.VoucherDate.ToDateTime(TimeOnly.MinValue));
            ValidUntil = d.ValidUntil is { } v ? new DateTimeOffset(v.ToDateTime(TimeOnly.MinValue)) : null;
            // The backing field is set directly so OnGlobalMarginPercentChanged does not run; that
            // handler would overwrite every row's margin and recalculate before the saved lines
            // are loaded.
            _globalMarginPercent = d.GlobalMarginPercent;
            // Because the generated setter was bypassed, the change notification is raised by hand
            // so the bound margin box still shows the loaded value.
            OnPropertyChanged(nameof(GlobalMarginPercent));
            Subject = d.Subject;
            Greeting = d.Greeting;
            Terms = d.TermsAndConditions;
            BankDetails = d.BankDetails;
            Narration = voucher.Narration;

            Lines.Clear();
            foreach (var l in d.Lines)
            {
                var item = Items.FirstOrDefault(i => i.Id == l.StockItemId);
                Lines.Add(NewRow(l.StockItemId, l.ItemName ?? item?.Name ?? "(item)",
                    l.UnitSymbol ?? item?.UnitSymbol, l.HsnCode ?? item?.HsnCode,
                    l.GstRatePercent ?? item?.GstRatePercent,
                    l.Quantity, l.DpPrice, l.OriginalDpPrice, l.MarginPercent));
            }

            // A converted or cancelled quotation can no longer be changed.
            IsLocked = d.ConvertedToInvoiceVoucherId.HasValue
                       || d.Status is VoucherStatus.Cancelled;
            LockReason = d.ConvertedToInvoiceVoucherId.HasValue ? "Converted to a Sales invoice - it can no longer be changed."
                : IsLocked ? "Cancelled - it can no longer be changed." : null;

            // The signature is taken after every field and line has been loaded, so a freshly
            // opened quotation counts as unchanged and can be printed or shared straight away.
            _savedSignature = Signature();
            _ = RefreshLastSalesAsync();
            // The out-of-sync warning appears only when a save is possible; on a locked quotation
            // it would have no use.
            if (!d.IsInSync && !IsLocked)
                StatusMessage = "The Sales Order was changed outside the quotation (e.g. on the voucher screen) - saving here re-prices it from these lines.";

            RecalculateTotals();
            IsEditorOpen = true;
        });
    }

    private QuotationLineRow NewRow(Guid itemId, string name, string? unit, string? hsn, decimal? gst,
        decimal qty, decimal dp, decimal originalDp, decimal? margin)
    {
        var row = new QuotationLineRow(itemId, name, unit, hsn, gst, originalDp)
        {
            GlobalMargin = GlobalMarginPercent,
            Quantity = qty,
            DpPrice = dp,
            MarginPercent = margin,
        };
        row.Changed += RecalculateTotals;
        return row;
    }

    private async Task AddItemAsync(StockItemDto item)
    {
        // The item's purchase rate, unless a DP price was recorded for it before —
        // then the latest one.
        decimal dp = item.PurchaseRate;
        try
        {
            var sale = (await ErpApi.PostAsync<List<LastDpPriceDto>>(
                _client.HttpClient, $"{Base}/last-dp",
                new { stockItemIds = new[] { item.Id } }))
                ?.FirstOrDefault();
            // A recorded DP of zero is ignored so that it does not replace a real purchase rate.
            if (sale is not null && sale.DpPrice > 0m) dp = sale.DpPrice;
        }
        catch
        {
            // Offline or nothing recorded — the item's default rate stays.
        }
        var row = NewRow(item.Id, item.Name, item.UnitSymbol, item.HsnCode, item.GstRatePercent,
            1m, dp, dp, null);
        Lines.Add(row);
        SelectedLine = row;
        ItemToAdd = null;

        // The last sale of each item to this customer, to compare the price against.
        await RefreshLastSalesAsync();
    }

    /// <summary>
    /// Fill in every row's last-sale rate and when it was sold. One request for all
    /// the rows at once — a quotation can have many lines and each costs a round trip.
    /// </summary>
    private async Task RefreshLastSalesAsync()
    {
        // Duplicate items and empty ids are removed so each item is asked about only once.
        var ids = Lines.Select(l => l.StockItemId).Where(id => id != Guid.Empty).Distinct().ToList();
        if (ids.Count == 0) return;

        try
        {
            var facts = await ErpApi.PostAsync<List<LastSaleRateDto>>(
                _client.HttpClient, $"{Base}/last-sales",
                new { stockItemIds = ids, customerLedgerId = Customer?.Id }) ?? [];
            // ToDictionary throws if the server returns the same item twice; the catch below then
            // leaves all rows unchanged.
            var byItem = facts.ToDictionary(f => f.StockItemId);
            foreach (var row in Lines)
                row.SetLastSale(byItem.TryGetValue(row.StockItemId, out var fact) ? fact : null);
        }
        catch
        {
            // The rows keep whatever last-sale info they had.
        }
    }

    [RelayCommand]
    public void RemoveLine(QuotationLineRow? row)
    {
        row ??= SelectedLine;
        // A locked quotation keeps its rows.
        if (row is null || IsLocked) return;
        Lines.Remove(row);
    }

    [RelayCommand]
    public void CloseEditor() => IsEditorOpen = false;

    private void RecalculateTotals()
    {
        // Rows with zero or negative quantity are left out of the totals, so a half-entered row
        // does not skew cost or margin. Validate still rejects such rows on save.
        var s = QuotationMath.Summarise(Lines.Where(l => l.Quantity > 0)
            .Select(l => l.Snapshot()).ToList());
        TotalCost = s.TotalCost;
        TotalAmount = s.TotalAmount;
        MarginAmount = s.MarginAmount;
        MarkupPercent = s.MarkupPercent;
        MarginOnSalePercent = s.MarginOnSalePercent;

        // GST is rounded per line and then summed, so the total can differ by paise from rounding
        // the overall sum. For example, two lines of 0.005 each give 0.02 here, against 0.01 on
        // the sum.
        GstAmount = QuotationMath.Round2(Lines.Where(l => l.Quantity > 0)
            .Sum(l => QuotationMath.Round2(l.Amount * (l.GstRatePercent ?? 0m) / 100m)));
        // The net total is rounded to whole units with midpoint away from zero. For example,
        // 1234.50 becomes 1235 and 1234.49 becomes 1234.
        NetAmount = Math.Round(TotalAmount + GstAmount, 0, MidpointRounding.AwayFromZero);
    }

    private string? Validate()
    {
        if (Customer is null) return "Please choose the customer.";

        if (!QuotationMath.IsValidMargin(GlobalMarginPercent))
            return "The overall margin must be between -100% and 10000%.";

        if (Lines.Count == 0) return "Please add at least one item.";
        for (var i = 0; i < Lines.Count; i++)
        {
            var l = Lines[i];
            if (l.Quantity <= 0) return $"Row {i + 1}: enter a quantity greater than zero (or remove the row).";
            if (l.DpPrice < 0) return $"Row {i + 1}: the DP cannot be negative.";
            if (l.MarginPercent is { } rowMargin && !QuotationMath.IsValidMargin(rowMargin))
                return $"Row {i + 1}: the margin must be between -100% and 10000%.";
        }

        // Only the date parts are compared, so a validity that ends on the quotation day is
        // allowed.
        if (ValidUntil is { } to && QuoteDate is { } from && to.Date < from.Date)
            return "The \"valid until\" date is before the quotation date.";

        return null;
    }

    private async Task<Guid> ResolveSalesOrderTypeAsync()
    {
        var types = await _client.VoucherTypes.GetAllAsync(CompanyId);
        // The default Sales Order type is preferred, then any Sales Order type. Guid.Empty signals
        // that none exists.
        var match = types.FirstOrDefault(t => t.Category == VoucherCategory.SalesOrder && t.IsDefault)
                    ?? types.FirstOrDefault(t => t.Category == VoucherCategory.SalesOrder);
        return match?.Id ?? Guid.Empty;
    }

    /// <summary>
    /// Save the quotation — creates the Sales Order voucher on first save, after which
    /// re-saving updates the same order and its quotation details. A Proforma Invoice is
    /// the very same document saved as a Sales Order voucher.
    /// </summary>
    [RelayCommand]
    public async Task SaveAsync()
    {
        if (IsLocked)
        {
            ErrorMessage = LockReason;
            return;
        }

        var validationError = Validate();
        if (validationError is not null)
        {
            ErrorMessage = validationError;
            return;
        }

        await RunAsync(async () =>
        {
            // The Sales Order voucher type — resolved BEFORE any document is created.
            var voucherTypeId = await ResolveSalesOrderTypeAsync();
            if (voucherTypeId == Guid.Empty)
            {
                ErrorMessage = "No Sales Order voucher type is set up for this company. " +
                               "Create one under Voucher Types first.";
                return;
            }

            // A missing quotation date falls back to today's date, the same default a new
            // quotation starts with.
            var date = DateOnly.FromDateTime((QuoteDate ?? DateTimeOffset.Now).Date);

            // The quotation's lines as a voucher's own line items, so the order stands
            // on its own in the voucher grid rather than as a covering row.
            var itemLines = Lines.Select(l => new VoucherItemLineInput(
                    l.StockItemId, l.Quantity, l.Rate, l.Amount, null, false))
                .ToList();

            // Validate has already ensured Customer is not null.
            var item = Customer!;
            VoucherDto voucher;
            if (EditingVoucherId is null)
            {
                voucher = await _client.Vouchers.CreateAsync(CompanyId, new CreateVoucherCommand(CompanyId,
                    voucherTypeId, date, Blank(Narration), ReferenceNumber: null, ManualVoucherNumber: null,
                    IdempotencyKey: _idempotencyKey, Lines: [],
                    ItemLines: itemLines,
                    BuyerName: item.Name,
                    BuyerAddress: item.Address,
                    BuyerState: item.State,
                    BuyerGstin: item.Gstin,
                    ShipToSameAsBuyer: true,
                    PartyLedgerId: item.Id));
                // From here on the document counts as saved: later saves update this voucher, and
                // a failed details step no longer creates a second order.
                EditingVoucherId = voucher.Id;
                DocumentNumber = voucher.VoucherNumber;
            }
            else
            {
                // The header is reused only when it belongs to the voucher being edited. Otherwise
                // the consignee, dispatch and transport fields go out as null, and
                // ShipToSameAsBuyer falls back to true.
                var current = _openedVoucher is not null && _openedVoucher.Id == EditingVoucherId
                    ? _openedVoucher : null;
                await _client.Vouchers.UpdateAsync(CompanyId, EditingVoucherId.Value, new UpdateVoucherCommand(
                    CompanyId, EditingVoucherId.Value, date, Blank(Narration),
                    current?.ReferenceNumber,
                    Lines: [],
                    ItemLines: itemLines,
                    BuyerName: item.Name,
                    BuyerAddress: item.Address,
                    BuyerState: item.State,
                    BuyerGstin: item.Gstin,
                    ShipToSameAsBuyer: current?.ShipToSameAsBuyer ?? true,
                    ConsigneeName: current?.ConsigneeName,
                    ConsigneeAddress: current?.ConsigneeAddress,
                    ConsigneeState: current?.ConsigneeState,
                    ConsigneeGstin: current?.ConsigneeGstin,
                    BuyerPincode: current?.BuyerPincode,
                    BuyerPhoneNumber: current?.BuyerPhoneNumber,
                    ConsigneePincode: current?.ConsigneePincode,
                    ConsigneePhoneNumber: current?.ConsigneePhoneNumber,
                    DispatchFromAddress: current?.DispatchFromAddress,
                    DispatchFromPincode: current?.DispatchFromPincode,
                    DispatchFromState: current?.DispatchFromState,
                    TransportMode: current?.TransportMode,
                    VehicleNumber: current?.VehicleNumber,
                    VehicleType: current?.VehicleType,
                    TransporterId: current?.TransporterId,
                    TransporterName: current?.TransporterName,
                    TransportDocNo: current?.TransportDocNo,
                    TransportDocDate: current?.TransportDocDate,
                    DistanceKm: current?.DistanceKm,
                    ApplicableDate: current?.ApplicableDate,
                    PartyLedgerId: item.Id));
            }

            var payload = new SaveQuotationDetailsRequest(
                GlobalMarginPercent,
                ValidUntil is { } vu ? DateOnly.FromDateTime(vu.Date) : null,
                DocumentTitle,
                PrintMode?.Code ?? "ItemWise",
                Blank(Terms), Blank(BankDetails),
                Array.Empty<string>(),
                Lines.Select(l => new QuotationLineInput(
                    l.StockItemId, l.Quantity, l.DpPrice, l.OriginalDpPrice, l.MarginPercent,
                    l.ItemName, l.UnitSymbol, l.HsnCode, l.GstRatePercent)).ToList(),
                Blank(Subject), Blank(Greeting));

            // The first save posts the details, later saves put them. A conflict means
            // the details already exist, so they are put instead.
            try
            {
                // Null details mean this editor has not yet stored details for the voucher (a new
                // quotation, or a save whose details step failed), so they are posted; once stored
                // they are put.
                _details = _details is null
                    ? await ErpApi.PostAsync<QuotationDetailsDto>(_client.HttpClient, $"{Base}/{EditingVoucherId}", payload)
                    : await ErpApi.PutAsync<QuotationDetailsDto>(_client.HttpClient, $"{Base}/{EditingVoucherId}", payload);
            }
            catch (ApiException ex) when (ex.StatusCode == HttpStatusCode.Conflict)
            {
                _details = await ErpApi.PutAsync<QuotationDetailsDto>(_client.HttpClient, $"{Base}/{EditingVoucherId}", payload);
            }
            catch (Exception e)
            {
                // The order exists; its pricing details did not save. Re-saving retries.
                ErrorMessage = $"The order {DocumentNumber} was saved, but its pricing details " +
                               $"were not: {ErpApi.Friendly(e)} Press Save again to retry.";
                return;
            }
            // A new key is taken only after both the voucher and its details have saved. If the
            // details step fails, the early return keeps the old key, and the voucher then has an
            // id, so a retry goes through UpdateAsync.
            _idempotencyKey = Guid.NewGuid();
            _savedSignature = Signature();

            StatusMessage = $"{DocumentTitle} {DocumentNumber} saved.";
            await LoadAsync();
        });
    }

    /// <summary>The page's defaults for new quotations — validity, subject, greeting,
    /// default bank ledger and the default terms.</summary>
    [ObservableProperty] private bool _isDefaultsOpen;
    [ObservableProperty] private int _defaultValidityDays = 15;
    [ObservableProperty] private string? _defaultSubject;
    [ObservableProperty] private string? _defaultGreeting;

    [RelayCommand]
    public void OpenDefaults() => IsDefaultsOpen = true;

    [RelayCommand]
    public void CloseDefaults() => IsDefaultsOpen = false;

    /// <summary>
    /// Save the quotation defaults from the defaults dialog. The dialog binds the page's
    /// default properties directly, so what is being edited is what gets saved here — a
    /// copy of the fields in the editor could only ever drift out of date.
    /// </summary>
    [RelayCommand]
    public async Task SaveDefaultsAsync()
    {
        // The range of 1 to 365 days is checked here on the client, before the request is sent.
        if (DefaultValidityDays is < 1 or > 365)
        {
            ErrorMessage = "Validity must be between 1 and 365 days.";
            return;
        }

        await RunAsync(async () =>
        {
            await ErpApi.PutAsync<QuotationSettingsDto>(_client.HttpClient, $"{Base}/settings",
                new SaveQuotationSettingsRequest(DefaultValidityDays,
                    Blank(DefaultSubject), Blank(DefaultGreeting), _defaultBankLedgerId));
            IsDefaultsOpen = false;
            StatusMessage = "Quotation defaults saved - they apply to new quotations.";
        });
    }

    // ---------- Terms & conditions as templates ----------

    /// <summary>The company's saved terms templates.</summary>
    public ObservableCollection<QuotationTermTemplateDto> TermTemplates { get; } = [];

    [ObservableProperty] private QuotationTermTemplateDto? _selectedTermTemplate;
    [ObservableProperty] private string? _newTermTitle;

    /// <summary>Choosing a template copies it into the document's own Terms text — the
    /// copy is what is printed, and editing it afterwards never changes the template.</summary>
    partial void OnSelectedTermTemplateChanged(QuotationTermTemplateDto? value)
    {
        // On a locked quotation, picking a template does not touch its terms.
        if (value is null || IsLocked) return;
        Terms = value.Body;
    }

    [RelayCommand]
    public async Task SaveTermsAsTemplateAsync()
    {
        if (string.IsNullOrWhiteSpace(Terms))
        {
            ErrorMessage = "Type the terms & conditions first.";
            return;
        }
        var title = string.IsNullOrWhiteSpace(NewTermTitle)
            ? $"Terms {DateTime.Now:dd-MMM-yyyy HH:mm}" : NewTermTitle.Trim();

        await RunAsync(async () =>
        {
            await ErpApi.PostAsync<QuotationTermTemplateDto>(_client.HttpClient, $"{Base}/terms",
                new SaveQuotationTermTemplateRequest(title, Terms!.Trim(), IsDefault: false));
            NewTermTitle = null;
            await LoadTermsAsync();
            StatusMessage = $"Terms saved as '{title}'.";
        });
    }

    [RelayCommand]
    public async Task MakeTermsDefaultAsync()
    {
        var t = SelectedTermTemplate;
        if (t is null)
        {
            ErrorMessage = "Pick a saved terms template first.";
            return;
        }

        await RunAsync(async () =>
        {
            await ErpApi.PutAsync<QuotationTermTemplateDto>(_client.HttpClient, $"{Base}/terms/{t.Id}",
                new SaveQuotationTermTemplateRequest(t.Title, t.Body, IsDefault: true));
            await LoadTermsAsync();
            StatusMessage = $"'{t.Title}' will be filled in on new quotations.";
        });
    }

    [RelayCommand]
    public async Task DeleteTermsTemplateAsync()
    {
        var t = SelectedTermTemplate;
        if (t is null) return;

        await RunAsync(async () =>
        {
            await ErpApi.DeleteAsync(_client.HttpClient, $"{Base}/terms/{t.Id}");
            await LoadTermsAsync();
            StatusMessage = $"Terms template '{t.Title}' deleted.";
        });
    }

    // ---------- Totals (read-only display, mirrors the server-side calc) ----------

    [ObservableProperty] private decimal _totalCost;
    [ObservableProperty] private decimal _totalAmount;
    [ObservableProperty] private decimal _marginAmount;
    [ObservableProperty] private decimal _markupPercent;
    [ObservableProperty] private decimal _marginOnSalePercent;
    [ObservableProperty] private decimal _gstAmount;
    /// <summary>Amount plus GST, rounded off to the rupee.</summary>
    [ObservableProperty] private decimal _netAmount;

    // ---------- Document sharing — every action needs a saved quotation ----------

    private QuotationDetailsDto? _details;

    /// <summary>The quotation's own voucher header — saved alongside the details so that
    /// re-saving the quotation cannot wipe the bill-to/ship-to or transport details the
    /// full voucher form holds.</summary>
    private VoucherDto? _openedVoucher;

    /// <summary>The document's fields joined into one string, so they can be compared
    /// before and after a save.</summary>
    private string? _savedSignature;

    private string Signature() =>
        string.Join("|", new object?[]
        {
            Customer?.Id, QuoteDate?.Date, ValidUntil?.Date, GlobalMarginPercent,
            Subject, Greeting, Terms, BankDetails, Narration, DocumentTitle, PrintMode?.Code,
        }
        .Select(v => v?.ToString() ?? string.Empty)
        .Concat(Lines.Select(l => $"{l.StockItemId}:{l.Quantity}:{l.DpPrice}:{l.MarginPercent}")));

    /// <summary>The reason printing/sharing is not possible right now, or null when the
    /// saved quotation can be used. Never a generic "save first".</summary>
    private string? NotSavedReason()
    {
        if (EditingVoucherId is null)
            return $"Save the {DocumentTitle.ToLowerInvariant()} first - it is printed or sent only after it is saved.";
        // No saved signature (a save whose details failed) skips the change check; only a missing
        // voucher id blocks printing then.
        if (_savedSignature is not null && Signature() != _savedSignature)
            return "Save your changes first - otherwise the copy without them would go out.";
        return null;
    }

    /// <summary>
    /// Write the saved quotation to a temporary HTML file and show it in the print preview.
    /// </summary>
    [RelayCommand]
    public async Task PrintAsync()
    {
        var reason = NotSavedReason();
        if (reason is not null)
        {
            ErrorMessage = reason;
            return;
        }

        try
        {
            var company = await _client.Companies.GetByIdAsync(CompanyId);
            var html = QuotationDocumentHtml.Build(company, this);
            var path = Path.Combine(Path.GetTempPath(),
                DocumentTitle.Replace(' ', '-') + "-" + DocumentNumber.Replace('/', '-') + ".html");
            await File.WriteAllTextAsync(path, html, Encoding.UTF8);
            PrintPreviewService.ShowFile($"{DocumentTitle} {DocumentNumber}", path, null);
            StatusMessage = "Preview opened - Print (Ctrl+P) prints it; the print dialog also saves it as PDF.";
        }
        catch (Exception ex)
        {
            ErrorMessage = "Could not prepare the printout: " + ErpApi.Friendly(ex);
        }
    }

    /// <summary>Mail or WhatsApp the saved quotation, with its Subject, Greeting, Terms
    /// and bank details.</summary>
    [RelayCommand]
    public void Share()
    {
        var reason = NotSavedReason();
        if (reason is not null)
        {
            ErrorMessage = reason;
            return;
        }
        var service = ShareService.Current;
        if (service is null)
        {
            ErrorMessage = "Sending is not available.";
            return;
        }

        var companyName = _settings.Get<string?>("ActiveCompanyName", null) ?? string.Empty;
        var partyName = Customer?.Name;
        var amount = ShareText.Rupees(NetAmount);
        var dateText = QuoteDate?.ToString("dd-MMM-yyyy");
        var dueText = ValidUntil?.ToString("dd-MMM-yyyy");

        // Keys are matched case-insensitively. Date values may be null despite the null-forgiving
        // operator when no date is set.
        var c = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["PartyName"] = partyName ?? "Customer",
            ["VoucherType"] = DocumentTitle,
            ["VoucherNumber"] = DocumentNumber,
            ["VoucherDate"] = dateText!,
            ["Amount"] = amount,
            ["CompanyName"] = companyName,
            ["DueDate"] = dueText!,
        };

        var body = $"Dear {partyName ?? "Customer"}, please find our {DocumentTitle.ToLowerInvariant()} {DocumentNumber} " +
            $"dated {dateText} for Rs. {amount}" +
            (dueText is not null ? $", valid until {dueText}" : string.Empty) +
            $". We look forward to your order. - {companyName}";

        var name = $"{DocumentTitle} {DocumentNumber}{(partyName is not null ? " " + partyName : string.Empty)}";

        service.Open(new ShareRequest(
            $"{DocumentTitle} {DocumentNumber}", "sales", partyName, Customer?.PhoneNumber,
            c, body)
        {
            VoucherId = EditingVoucherId,
            PartyLedgerId = Customer?.Id,
            FileName = name,
            MakeHtml = async () =>
            {
                var company = await _client.Companies.GetByIdAsync(CompanyId);
                // The file name is passed through SafeFileName because it includes the customer's
                // name.
                var path = Path.Combine(Path.GetTempPath(), ShareText.SafeFileName(name) + ".html");
                await File.WriteAllTextAsync(path, QuotationDocumentHtml.Build(company, this), Encoding.UTF8);
                return path;
            },
        });
    }

    // ---------- helpers ----------

    private async Task RunAsync(Func<Task> action)
    {
        IsLoading = true;
        // The previous error is cleared at the start of each run, so a message shows only the
        // latest failure.
        ErrorMessage = null;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Whitespace-only text is stored as null; all other text is trimmed.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
