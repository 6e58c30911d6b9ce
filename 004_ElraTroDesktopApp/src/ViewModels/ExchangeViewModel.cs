using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Vouchers.Returns;

namespace ElraTro.Desktop.App.ViewModels;

public partial class ExchangeViewModel : ViewModelBase
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;

    public ExchangeViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
        _exchangeDate = DateOnly.FromDateTime(DateTime.Today);
        AddRow();
    }

    /// <summary>Sales returns & exchanges, credit notes, exchanges.</summary>
    public IReadOnlyList<string> KindOptions { get; } =
        ["Sales returns & exchanges", "Sales returns (credit notes)", "Exchanges"];
    [ObservableProperty] private int _kindIndex;
    [ObservableProperty] private CreditReferenceRow? _selectedReference;
    public ObservableCollection<CreditReferenceRow> References { get; } = [];

    /// <summary>Ask to open a voucher (used to view a saved exchange).</summary>
    public event Action<Guid>? RequestOpenVoucher;

    /// <summary>The neighbour bar's search/create entry for the walk-in's item lines.</summary>
    public Avalonia.Controls.Templates.IDataTemplate ItemSearchTemplate =>
        _itemSearchTemplate ??=
            Controls.ItemSearchRow.Template(Infrastructure.ItemSearchView.For(_settings), () => true);
    private Avalonia.Controls.Templates.IDataTemplate? _itemSearchTemplate;

    public ObservableCollection<ExchangeItemRow> Items { get; } = new();

    /// <summary>Stock items this exchange can receive, for picking a line. Loaded with the form.</summary>
    public ObservableCollection<StockItemDto> StockItems { get; } = new();
    /// <summary>The walk-in customer, picked from the books. Empty when they gave only a name.</summary>
    public ObservableCollection<LedgerDto> CustomerChoices { get; } = new();

    /// <summary>If the customer is on the books it is linked; otherwise the name and phone typed below.</summary>
    [ObservableProperty] private LedgerDto? _customer;
    [ObservableProperty] private string _customerName = string.Empty;
    [ObservableProperty] private string _customerPhone = string.Empty;
    [ObservableProperty] private DateOnly _exchangeDate;
    [ObservableProperty] private string _narration = string.Empty;
    [ObservableProperty] private string _referenceSearch = string.Empty;
    [ObservableProperty] private decimal _total;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _savedText;
    [ObservableProperty] private Guid? _savedVoucherId;

    public bool HasSaved => SavedVoucherId.HasValue;

    /// <summary>
    /// With no active company this is Guid.Empty, which each command checks before calling the
    /// server.
    /// </summary>
    private Guid CompanyId => _settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty;
    private string Base => $"api/v1/companies/{CompanyId}";
    private bool _loaded;

    /// <summary>
    /// Each save is its own exchange. The key stops a retried request making a second one.
    /// </summary>
    private Guid _idempotencyKey = Guid.NewGuid();

    /// <summary>Picking a customer from the books fills in the name and phone boxes left empty.</summary>
    partial void OnCustomerChanged(LedgerDto? value)
    {
        // Clearing the customer leaves the typed name and phone as they are.
        if (value is null) return;
        // Only empty boxes are filled, so a name or phone already typed is never overwritten.
        if (string.IsNullOrWhiteSpace(CustomerName)) CustomerName = value.Name;
        if (string.IsNullOrWhiteSpace(CustomerPhone) && !string.IsNullOrWhiteSpace(value.PhoneNumber))
            CustomerPhone = value.PhoneNumber;
    }

    partial void OnSavedVoucherIdChanged(Guid? value) => OnPropertyChanged(nameof(HasSaved));

    /// <summary>
    /// Fire-and-forget: FindReferencesAsync catches its own errors into ErrorMessage, so no
    /// exception escapes the discarded task.
    /// </summary>
    partial void OnKindIndexChanged(int value) => _ = FindReferencesAsync();

    /// <summary>
    /// Create what the neighbour bar reports missing, then carry on with it: a customer is
    /// picked straight away; a stock item slots into the line.
    /// </summary>
    [RelayCommand]
    public async Task CreateCustomer(object? request)
    {
        if (CompanyId == Guid.Empty) return;
        var created = await Views.QuickMasterWindow.CreateLedgerAsync(
            _client, CompanyId, (request as ElraTro.Desktop.App.Controls.SearchCreateRequest)?.Text,
            defaultGroupName: "Sundry Debtors", CustomerChoices, "New customer");
        if (created is null) return;
        // Make sure it is a choice, then pick it (assigning it to the property).
        if (CustomerChoices.All(c => c.Id != created.Id)) CustomerChoices.Add(created);
        Customer = created;
    }

    [RelayCommand]
    public async Task CreateItem(object? request)
    {
        if (CompanyId == Guid.Empty) return;
        var item = await Views.QuickMasterWindow.CreateItemAsync(
            _client, CompanyId, (request as ElraTro.Desktop.App.Controls.SearchCreateRequest)?.Text, StockItems);
        if (item is null) return;
        if (StockItems.All(s => s.Id != item.Id)) StockItems.Add(item);
        // The new item goes into the line only if that row is still on the form; a row removed
        // while the dialog was open is left alone.
        if ((request as ElraTro.Desktop.App.Controls.SearchCreateRequest)?.Target is ExchangeItemRow row
            && Items.Contains(row))
            row.StockItem = item;
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        if (CompanyId == Guid.Empty) { ErrorMessage = "Open a company first."; return; }
        // Stock items and customers are fetched only once; later calls only refresh the reference
        // list. A failed load leaves _loaded false so the next call tries again.
        if (!_loaded)
        {
            try
            {
                StockItems.Clear();
                foreach (var s in (await _client.Inventory.GetStockItemsAsync(CompanyId))
                         .OrderBy(s => s.Name))
                    StockItems.Add(s);

                // A walk-in picks the existing customer first - like a sale, no re-typing - and the
                // name/phone boxes only appear for anyone not on the books. Debtors only, due to
                // scale: a Retail Sales account carries every un-named bill, thousands of rows.
                var ledgers = (await _client.Ledgers.GetAllAsync(CompanyId, 1, 100000)).Items
                    .Where(l => l.IsActive).ToList();
                var groups = await _client.AccountGroups.GetAllAsync(CompanyId);
                // Only ledgers under the debtor groups become choices, which keeps the large
                // retail account out of the picker.
                var debtorGroups = SalesmanAssignmentViewModel.DebtorGroupIds(groups);
                CustomerChoices.Clear();
                foreach (var c in ledgers.Where(l => debtorGroups.Contains(l.AccountGroupId)).OrderBy(l => l.Name))
                    CustomerChoices.Add(c);
                // Set last, so a failure part way leaves the lists to be reloaded in full next
                // time.
                _loaded = true;
            }
            catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
        }
        await FindReferencesAsync();
    }

    [RelayCommand]
    public void AddRow()
    {
        // Rows share the StockItems collection, so items added later show up in every row's
        // picker.
        var row = new ExchangeItemRow(StockItems, r => RemoveRow(r));
        row.Changed += Recalculate;
        Items.Add(row);
    }

    [RelayCommand]
    public void RemoveRow(ExchangeItemRow row)
    {
        if (row is null) return;
        row.Changed -= Recalculate;
        Items.Remove(row);
        // The form always keeps at least one row to type into.
        if (Items.Count == 0) AddRow();
        Recalculate();
    }

    [RelayCommand]
    public void ClearCustomer() => Customer = null;

    /// <summary>
    /// Rounds the total to two places, half away from zero: 10.005 becomes 10.01.
    /// </summary>
    private void Recalculate() =>
        Total = Math.Round(Items.Sum(i => i.Value), 2, MidpointRounding.AwayFromZero);

    [RelayCommand]
    public async Task SaveAsync()
    {
        // Blank rows with nothing in them were never part of the entry - only the ones with a
        // stock item, a description or a value go.
        var lines = Items.Where(i => i.StockItem is not null
                                     || !string.IsNullOrWhiteSpace(i.Description)
                                     || i.Rate > 0).ToList();
        if (lines.Count == 0) { ErrorMessage = "Add what was taken in exchange."; return; }
        // A line with a stock item or description but no quantity or value fails here; blank rows
        // were already dropped above, so they never block a save.
        if (lines.FirstOrDefault(i =>
                (i.StockItem is null && string.IsNullOrWhiteSpace(i.Description))
                || i.Quantity <= 0 || i.Rate <= 0) is not null)
        {
            ErrorMessage = "Every line needs the item (or a description), a quantity and its value.";
            return;
        }
        // A linked customer needs no typed name; otherwise the name is the only way to identify
        // them.
        if (Customer is null && string.IsNullOrWhiteSpace(CustomerName))
        {
            ErrorMessage = "Give the customer's name.";
            return;
        }
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var command = new CreateExchangeCommand(
                CompanyId, ExchangeDate,
                lines.Select(i => new ExchangeItemInput(
                    i.StockItem?.Id,
                    string.IsNullOrWhiteSpace(i.Description) ? null : i.Description.Trim(),
                    i.Quantity, i.Rate)).ToList(),
                _idempotencyKey,
                Customer?.Id,
                string.IsNullOrWhiteSpace(CustomerName) ? null : CustomerName.Trim(),
                string.IsNullOrWhiteSpace(CustomerPhone) ? null : CustomerPhone.Trim(),
                string.IsNullOrWhiteSpace(Narration) ? null : Narration.Trim());

            var saved = await ErpApi.PostAsync<CreditReferenceDto>(_client.HttpClient, $"{Base}/exchanges", command);
            SavedVoucherId = saved.VoucherId;
            // keepMessage keeps this confirmation on screen through the reset that follows.
            SavedText = StatusMessage =
                $"Exchange {saved.Number} for ₹{saved.Amount:N2} saved. The customer gives this number at the counter - it is taken off the new bill (Exchange in the payment box).";
            // Reset only after the post succeeds, so a failed save keeps the lines and the same
            // idempotency key, and pressing Save again retries the same exchange instead of
            // creating another.
            ResetForm(keepMessage: true);
            await FindReferencesAsync();
        }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
        finally { IsBusy = false; }
    }
    [RelayCommand]
    public void NewExchange() { SavedVoucherId = null; SavedText = null; ResetForm(); }

    private void ResetForm(bool keepMessage = false)
    {
        // Unhook each row before clearing so a discarded row firing Changed cannot recalculate the
        // total of the new form.
        foreach (var r in Items) r.Changed -= Recalculate;
        Items.Clear();
        AddRow();
        CustomerName = string.Empty;
        CustomerPhone = string.Empty;
        Customer = null;
        Narration = string.Empty;
        Total = 0;
        // A fresh key after every reset makes the next save a new exchange; keeping the old one
        // would let the server treat it as a retry of the exchange just saved.
        _idempotencyKey = Guid.NewGuid();
        if (!keepMessage) StatusMessage = null;
    }

    [RelayCommand]
    public void OpenSaved() { if (SavedVoucherId is { } id) RequestOpenVoucher?.Invoke(id); }

    /// <summary>
    /// The returns and exchanges waiting to be taken off a bill - what the customer gives at
    /// the counter, and what this screen is for so it need not be looked up on the web.
    /// </summary>
    [RelayCommand]
    public async Task FindReferencesAsync()
    {
        if (CompanyId == Guid.Empty) return;
        try
        {
            // The trailing '?' and '&' are trimmed before sending, so with no kind and no search
            // the request is just ".../credit-references".
            var url = $"{Base}/credit-references?";
            // Index 0 adds no kind filter and lists both kinds; the indexes follow the order of
            // KindOptions.
            if (KindIndex == 1) url += "kind=SalesReturn&";
            else if (KindIndex == 2) url += "kind=Exchange&";
            if (!string.IsNullOrWhiteSpace(ReferenceSearch))
                url += $"search={Uri.EscapeDataString(ReferenceSearch.Trim())}";
            var rows = await ErpApi.GetAsync<List<CreditReferenceDto>>(_client.HttpClient, url.TrimEnd('&', '?'));
            References.Clear();
            foreach (var r in rows) References.Add(new CreditReferenceRow(r));
        }
        catch (Exception ex) { ErrorMessage = ErpApi.Friendly(ex); }
    }

    [RelayCommand]
    public void OpenReference(CreditReferenceRow? row)
    {
        // Called without a row, as from a button, it falls back to the selected reference.
        row ??= SelectedReference;
        if (row is not null) RequestOpenVoucher?.Invoke(row.Dto.VoucherId);
    }
}
