using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.Core.Masters;
using BranoRel.Application.Features.AccountGroups.Dtos;
using BranoRel.Application.Features.Ledgers.Commands;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Salesmen.Dtos;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;

namespace ElraTro.Desktop.App.ViewModels;

public partial class LedgersViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, IDeleteQuestion, ISpotCreateForm
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    private readonly MainWindowViewModel _mainViewModel;

    [ObservableProperty]
    private ObservableCollection<LedgerDto> _ledgers = new();

    [ObservableProperty]
    private ObservableCollection<AccountGroupDto> _groups = new();

    [ObservableProperty]
    private LedgerDto? _selectedLedger;

    [ObservableProperty]
    private AccountGroupDto? _selectedGroup;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private bool _isCreateMode;

    [ObservableProperty]
    private Guid? _editingLedgerId;

    [ObservableProperty]
    private string _formTitle = "Create New Ledger";

    [ObservableProperty]
    private string _newName = string.Empty;

    [ObservableProperty]
    private string _newAliases = string.Empty;

    [ObservableProperty]
    private decimal _newOpeningBalance;

    [ObservableProperty]
    private BalanceType _newBalanceType = BalanceType.Debit;

    [ObservableProperty]
    private bool _newIsActive = true;

    [ObservableProperty]
    private string _newContactPerson = string.Empty;

    [ObservableProperty]
    private string _newAddress = string.Empty;

    [ObservableProperty]
    private string _newState = string.Empty;

    [ObservableProperty]
    private string _newPinCode = string.Empty;

    [ObservableProperty]
    private string _newCountry = "India";

    [ObservableProperty]
    private string _newPhone = string.Empty;

    [ObservableProperty]
    private string _newEmail = string.Empty;

    [ObservableProperty]
    private string _newWebsite = string.Empty;

    [ObservableProperty]
    private GstRegistrationType _newGstRegistrationType = GstRegistrationType.Unregistered;

    /// <summary>Registration types for the dropdown.</summary>
    public IReadOnlyList<GstRegistrationType> GstRegistrationTypes { get; } =
        Enum.GetValues<GstRegistrationType>();

    /// <summary>Dr or Cr, for the opening balance's dropdown.</summary>
    public IReadOnlyList<BalanceType> BalanceTypes { get; } =
        Enum.GetValues<BalanceType>();

    /// <summary>
    /// The fixed CRM lifecycle statuses.
    /// </summary>
    public IReadOnlyList<string> CrmStatuses { get; } = new[] { "Active", "Prospect", "On Hold", "Inactive", "Blocked" };

    /// <summary>Every Indian state and UT, for the State box's own drop-down list.</summary>
    public ObservableCollection<string> States { get; } = new(
        GstStateCodes.ByCode.Where(p => p.Key is not ("28" or "97" or "99"))
            .Select(p => p.Value)
            .Distinct()
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase));

    [ObservableProperty]
    private string _newGstin = string.Empty;

    /// <summary>What the GSTIN box just did to the registration, the state and the PAN (or why it did).</summary>
    [ObservableProperty]
    private string? _gstinNote;

    /// <summary>True while the form is being filled from code, so the change handlers keep still.</summary>
    private bool _filling;

    partial void OnNewGstinChanged(string value)
    {
        GstinNote = null;
        if (_filling)
        {
            // Loading an existing ledger, not the user typing one in.
            return;
        }

        // Only a complete 15-character entry is checked, so typing a partial GSTIN neither
        // complains nor fills anything in.
        var gstin = (value ?? string.Empty).Trim().ToUpperInvariant();
        if (gstin.Length != 15)
        {
            return;
        }

        if (!GstStateCodes.IsValidGstinFormat(gstin))
        {
            GstinNote = "This GSTIN does not look right - check it.";
            return;
        }

        // The first two digits name the state, and the ten after them are the party's PAN.
        var notes = new List<string>();
        // A leading code with no known state name leaves the state box as it is, while the PAN and
        // the registration are still filled in.
        var stateName = GstStateCodes.TryGetStateName(gstin[..2]);
        if (stateName != null && !string.Equals(NewState, stateName, StringComparison.OrdinalIgnoreCase))
        {
            // A state name from the GSTIN that is not in the drop-down list is added to it first,
            // so the box can show it.
            if (!States.Contains(stateName))
            {
                States.Add(stateName);
            }
            NewState = stateName;
            notes.Add("state " + stateName);
        }
        // For example, 29ABCDE1234F1Z5 gives the PAN ABCDE1234F, the ten characters after the
        // two-digit state code.
        if (!string.Equals(NewPan.Trim(), gstin.Substring(2, 10), StringComparison.OrdinalIgnoreCase))
        {
            NewPan = gstin.Substring(2, 10);
            notes.Add("PAN " + NewPan);
        }
        // A GSTIN only exists for a registered party - say so.
        if (NewGstRegistrationType is GstRegistrationType.Unregistered or GstRegistrationType.ConsumerEndUser)
        {
            NewGstRegistrationType = GstRegistrationType.Regular;
            notes.Add("registration Regular");
        }
        // The note stays null when the GSTIN already agreed with the state, the PAN and the
        // registration.
        if (notes.Count > 0)
        {
            GstinNote = "Filled in from the GSTIN: " + string.Join(", ", notes) + ".";
        }
    }

    [ObservableProperty]
    private string _newPan = string.Empty;

    [ObservableProperty]
    private decimal? _newGstRatePercent;

    [ObservableProperty]
    private bool _newBillWise = true;

    [ObservableProperty]
    private bool _newCostCentres;

    [ObservableProperty]
    private bool _newInterest;

    [ObservableProperty]
    private decimal? _newCreditLimit;

    [ObservableProperty]
    private decimal? _newCreditDays;

    [ObservableProperty]
    private SalesmanDto? _newSalesman;

    [ObservableProperty]
    private string _newCustomerSubgroup = string.Empty;

    [ObservableProperty]
    private string _newCrmStatus = "Active";

    [ObservableProperty]
    private string _newIndustry = string.Empty;

    [ObservableProperty]
    private string _newBankName = string.Empty;

    [ObservableProperty]
    private string _newBankAccountNumber = string.Empty;

    [ObservableProperty]
    private string _newBankIfsc = string.Empty;

    [ObservableProperty]
    private string _newBankBranch = string.Empty;

    [ObservableProperty]
    private bool _newIsTdsDeductable;

    [ObservableProperty]
    private string _newTdsSection = string.Empty;

    [ObservableProperty]
    private decimal? _newTdsRatePercent;

    [ObservableProperty]
    private bool _newIsTcsCollectable;

    [ObservableProperty]
    private string _newTcsSection = string.Empty;

    [ObservableProperty]
    private decimal? _newTcsRatePercent;

    /// <summary>The salespeople a party can be assigned to (active people only).</summary>
    [ObservableProperty]
    private ObservableCollection<SalesmanDto> _salesmen = new();

    /// <summary>
    /// Show every section no matter which group the ledger is under. Off by default - the
    /// form only shows what that group actually takes, which is why picking "Bank Accounts"
    /// gives you bank details without a separate ledger type to choose.
    /// </summary>
    [ObservableProperty]
    private bool _showAllSections;

    partial void OnShowAllSectionsChanged(bool value) => RaiseSections();

    /// <summary>
    /// The kind of the group picked above - the page reads this instead of guessing from a
    /// name a user typed themselves.
    /// </summary>
    public LedgerKind Kind => LedgerKinds.Of(SelectedGroup, Groups);

    /// <summary>Show everything, or just what the chosen group takes.</summary>
    public bool ShowParty => ShowAllSections || Kind == LedgerKind.Party;
    public bool ShowBank => ShowAllSections || Kind == LedgerKind.Bank;
    public bool ShowMailing => ShowAllSections || Kind is LedgerKind.Party or LedgerKind.Bank;
    public bool ShowTaxRate => ShowAllSections
        || Kind is LedgerKind.Tax or LedgerKind.SalesPurchase;
    public bool ShowTdsTcs => ShowAllSections
        || Kind is LedgerKind.Expense or LedgerKind.Party;

    /// <summary>What the ticked group counts as - the page shows this above the fields.</summary>
    public string KindHint => Kind switch
    {
        LedgerKind.Party => "Party ledger: mailing address, GST registration, credit limit and salesman.",
        LedgerKind.Bank => "Bank ledger: account number, IFSC and branch (used on cheques, payment advice and invoices).",
        LedgerKind.Tax => "Tax ledger: set the GST rate it posts at.",
        LedgerKind.SalesPurchase => "Sales / purchase ledger: the GST rate is used when an item has none.",
        LedgerKind.Expense => "Expense ledger: turn on TDS if payments to it need tax deducted.",
        _ => "Choose the group under which this ledger is to be shown.",
    };

    private void RaiseSections()
    {
        OnPropertyChanged(nameof(Kind));
        OnPropertyChanged(nameof(ShowParty));
        OnPropertyChanged(nameof(ShowBank));
        OnPropertyChanged(nameof(ShowMailing));
        OnPropertyChanged(nameof(ShowTaxRate));
        OnPropertyChanged(nameof(ShowTdsTcs));
        OnPropertyChanged(nameof(KindHint));
    }

    [ObservableProperty]
    private string _searchTerm = string.Empty;

    /// <summary>
    /// The full list as the server returned it - Ledgers is what the search box filters, so
    /// the search works on every ledger at once rather than the page already on screen.
    /// </summary>
    private List<LedgerDto> _allLedgers = new();

    partial void OnSearchTermChanged(string value) => ApplySearch();

    /// <summary>
    /// Every word must appear somewhere on the ledger - so typing two words narrows rather
    /// than widens. A word is looked for anywhere in a field, which is why searching a
    /// contact person's name finds the firm whose ledger names them.
    /// </summary>
    private void ApplySearch()
    {
        var words = (SearchTerm ?? string.Empty)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);

        var selected = SelectedLedger;
        // An empty or all-blank search shows every ledger, and there the status message is left as
        // it was.
        var shown = words.Length == 0
            ? _allLedgers
            : _allLedgers.Where(l => words.All(w =>
                Contains(l.Name, w) || Contains(l.Alias, w) || Contains(l.Gstin, w)
                || Contains(l.PhoneNumber, w) || Contains(l.AccountGroupName, w)
                || Contains(l.ContactPerson, w) || Contains(l.Email, w)));

        // A new collection is built on every search, so the selection has to be put back by hand
        // below.
        Ledgers = new ObservableCollection<LedgerDto>(shown);

        // Keep the selection if the ledger is still in view.
        if (selected != null && Ledgers.Contains(selected))
        {
            SelectedLedger = selected;
        }

        if (words.Length > 0)
        {
            StatusMessage = $"{Ledgers.Count} of {_allLedgers.Count} ledgers match '{SearchTerm.Trim()}'.";
        }
    }

    private static bool Contains(string? text, string word)
        => text != null && text.Contains(word, StringComparison.OrdinalIgnoreCase);

    /// <summary>Tells whether anything on the form was typed since it was opened.</summary>
    private readonly FormChangeTracker _changes;

    public LedgersViewModel(
        IElraTroClient client,
        ISettingsStore settings,
        MainWindowViewModel mainViewModel)
    {
        _client = client;
        _settings = settings;
        _mainViewModel = mainViewModel;
        _changes = FormChangeTracker.Watch(
            this, nameof(IsCreateMode), new[] { "New" }, new[] { nameof(SelectedGroup) });
    }

    private Guid GetCompanyId()
    {
        var id = _settings.Get<Guid?>("ActiveCompanyId");
        return id ?? Guid.Empty;
    }

    public bool HasUnsavedChanges => IsCreateMode && _changes.IsChanged;

    public void DiscardChanges() => CancelEdit();

    public bool HandleKey(Key key, KeyModifiers modifiers, bool inTextInput)
    {
        if (key == Key.Escape && modifiers == KeyModifiers.None && IsCreateMode)
        {
            CancelEdit();
            return true;
        }
        return false;
    }

    [RelayCommand]
    public async Task LoadLedgersAsync()
    {
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty)
        {
            return;
        }

        IsLoading = true;
        StatusMessage = "Loading ledgers...";
        try
        {
            // Everything, for the search box to work with.
            var paged = await _client.Ledgers.GetAllAsync(companyId, 1, 100000);
            _allLedgers = paged.Items.ToList();
            ApplySearch();

            var groups = await _client.AccountGroups.GetAllAsync(companyId);
            Groups = new ObservableCollection<AccountGroupDto>(
                groups.OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase));

            // A fresh group list holds new objects, so the old pick would no longer be one of them.
            if (!IsCreateMode)
            {
                SelectedGroup = null;
            }

            // A failure loading salesmen leaves an empty list rather than failing the whole load.
            try
            {
                var people = await _client.Salesmen.GetAllAsync(companyId, includeInactive: false);
                Salesmen = new ObservableCollection<SalesmanDto>(people.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase));
            }
            catch
            {
                Salesmen = new ObservableCollection<SalesmanDto>();
            }

            // LoadRoutesAsync catches its own errors, so a failed route load never reaches the
            // outer catch.
            await LoadRoutesAsync(companyId);

            StatusMessage = string.IsNullOrWhiteSpace(SearchTerm)
                ? $"Loaded {_allLedgers.Count} ledgers."
                : $"{Ledgers.Count} of {_allLedgers.Count} ledgers match '{SearchTerm.Trim()}'.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Error: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Which sales route each customer is on, and the routes themselves to pick from.
    /// A ledger with no member row simply has none.
    ///
    /// A failure here must not block loading the ledgers.
    /// </summary>
    private Dictionary<Guid, Guid> _routeOfLedger = new();

    private async Task LoadRoutesAsync(Guid companyId)
    {
        try
        {
            var routes = await ErpApi.GetAsync<List<SalesRouteRow>>(_client.HttpClient,
                $"api/v1/companies/{companyId}/sales-routes");
            var members = await ErpApi.GetAsync<List<RouteCustomerRow>>(_client.HttpClient,
                $"api/v1/companies/{companyId}/sales-routes/customers?includeInactive=true");

            // Inactive members are included, so a customer on an inactive route still shows that
            // route. A ledger listed more than once keeps its first route.
            _routeOfLedger = members
                .Where(m => m.RouteId.HasValue)
                .GroupBy(m => m.LedgerId)
                .ToDictionary(g => g.Key, g => g.First().RouteId!.Value);

            // None always comes first, both after a good load and after a failed one, so the route
            // box always offers a way to clear the route.
            RouteOptions.Clear();
            RouteOptions.Add(RouteOption.None);
            foreach (var route in routes.OrderBy(r => r.SortOrder).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase))
            {
                // An inactive route stays in the list, labelled as inactive, so a ledger already
                // on it can still show it.
                RouteOptions.Add(new RouteOption(route.Id, route.IsActive ? route.Display : route.Display + " - inactive"));
            }
        }
        catch
        {
            _routeOfLedger = new Dictionary<Guid, Guid>();
            RouteOptions.Clear();
            RouteOptions.Add(RouteOption.None);
        }
    }

    public ObservableCollection<RouteOption> RouteOptions { get; } = new();

    /// <summary>
    /// Puts the customer on the picked route, or takes it off one, only when that changed.
    /// The route is kept by the route API rather than as a field on the ledger.
    /// </summary>
    private async Task SaveRouteAsync(Guid companyId, Guid ledgerId, RouteOption picked)
    {
        // A null pick counts the same as None, so either one takes the customer off any route.
        var want = picked?.Id;
        var current = _routeOfLedger.TryGetValue(ledgerId, out var existing) ? existing : (Guid?)null;
        // When nothing changed, no request is sent.
        if (want == current)
        {
            return;
        }

        await ErpApi.PutAsync<AssignRouteResult>(_client.HttpClient,
            $"api/v1/companies/{companyId}/sales-routes/customers",
            new AssignRouteBody(want, new List<Guid> { ledgerId }));

        // The cached map is updated only after the request succeeds, so after a failure the next
        // save tries the change again.
        if (want.HasValue)
        {
            _routeOfLedger[ledgerId] = want.Value;
        }
        else
        {
            _routeOfLedger.Remove(ledgerId);
        }
    }

    private void ClearForm()
    {
        // The flag stops the GSTIN and group handlers from acting while every field is reset.
        _filling = true;
        try
        {
            NewName = string.Empty;
            NewAliases = string.Empty;
            NewOpeningBalance = 0m;
            NewBalanceType = BalanceType.Debit;
            NewIsActive = true;
            NewContactPerson = NewAddress = NewState = NewPinCode = NewPhone = NewEmail = NewWebsite = string.Empty;
            NewCountry = "India";
            NewGstRegistrationType = GstRegistrationType.Unregistered;
            NewGstin = NewPan = string.Empty;
            NewGstRatePercent = null;
            GstinNote = null;
            NewBillWise = true;
            NewCostCentres = false;
            NewInterest = false;
            NewCreditLimit = null;
            NewCreditDays = null;
            NewSalesman = null;
            NewCustomerSubgroup = NewIndustry = string.Empty;
            NewCrmStatus = "Active";
            NewRoute = RouteOption.None;
            NewBankName = NewBankAccountNumber = NewBankIfsc = NewBankBranch = string.Empty;
            NewIsTdsDeductable = false;
            NewTdsSection = string.Empty;
            NewTdsRatePercent = null;
            NewIsTcsCollectable = false;
            NewTcsSection = string.Empty;
            NewTcsRatePercent = null;
            // The flag is cleared in finally, so a throwing setter cannot leave every change
            // handler silenced.
            ShowAllSections = false;
        }
        finally
        {
            _filling = false;
        }
    }

    /// <summary>The route the customer being shown is on.</summary>
    [ObservableProperty]
    private RouteOption? _newRoute;

    // --- Closing stock, per date (Stock-in-hand groups) ---------------------------

    /// <summary>The closing value of the ledger being shown, at each date it was stated.</summary>
    public ObservableCollection<LedgerStockValueRow> StockValues { get; } = new();

    [ObservableProperty]
    private DateOnly? _stockValueDate = DateOnly.FromDateTime(DateTime.Today);

    [ObservableProperty]
    private decimal? _stockValueAmount;

    [ObservableProperty]
    private string _stockValueNarration = string.Empty;

    [ObservableProperty]
    private string? _stockValueMessage;

    [ObservableProperty]
    private bool _isStockValueBusy;

    /// <summary>
    /// True for a group under Stock-in-hand, whose ledgers state their closing stock value
    /// at each date.
    /// </summary>
    public bool IsStockInHand => IsUnderStockInHand(SelectedGroup, Groups);

    /// <summary>Walks a group up its parents (at most 20 levels) until it hits "Stock-in-hand".</summary>
    internal static bool IsUnderStockInHand(
        AccountGroupDto? group, IEnumerable<AccountGroupDto> groups)
    {
        if (group == null)
        {
            return false;
        }
        // Duplicate ids are reduced to their first entry so that ToDictionary does not throw.
        var all = groups.GroupBy(g => g.Id).ToDictionary(g => g.Key, g => g.First());
        var g = group;
        // The depth limit of 20 stops a loop in the parent links from spinning forever.
        for (var depth = 0; g != null && depth < 20; depth++)
        {
            // Letters and digits only, in lower case, so "Stock-in-Hand" and "Stock in hand" both
            // match.
            if (LettersOnly(g.Name) == "stockinhand")
            {
                return true;
            }
            // A parent id that is not in the list ends the walk and gives false.
            g = g.ParentGroupId is Guid p && all.TryGetValue(p, out var up) ? up : null;
        }
        return false;
    }

    private static string LettersOnly(string? s) => new string((s ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>Shown for a Stock-in-hand group.</summary>
    public bool ShowStockValues => IsStockInHand;

    /// <summary>
    /// Only a saved ledger has an id to attach a value to, so adding a new one cannot state
    /// the value at the same time - it is stated from the list afterwards.
    /// </summary>
    public bool CanEditStockValues => IsStockInHand && EditingLedgerId.HasValue;

    partial void OnEditingLedgerIdChanged(Guid? value) => RaiseStockValueSection();

    private void RaiseStockValueSection()
    {
        OnPropertyChanged(nameof(IsStockInHand));
        OnPropertyChanged(nameof(ShowStockValues));
        OnPropertyChanged(nameof(CanEditStockValues));
    }

    private string StockValueBase(Guid ledgerId) => $"api/v1/companies/{GetCompanyId()}/ledgers/{ledgerId}/stock-value-entries";

    /// <summary>Loads the closing stock values of the ledger being altered, newest first.</summary>
    private async Task LoadStockValuesAsync()
    {
        // This is raised first, because the group or the editing id may have changed since the
        // section was last shown.
        RaiseStockValueSection();
        StockValues.Clear();
        StockValueMessage = null;

        if (!CanEditStockValues || EditingLedgerId is not Guid ledgerId)
        {
            // Only an unsaved ledger under Stock-in-hand gets the "save first" hint. Any other
            // group shows no message at all.
            if (IsStockInHand && EditingLedgerId == null)
            {
                StockValueMessage = "Save the ledger first, then enter its closing stock values here.";
            }
            return;
        }

        try
        {
            var rows = await ErpApi.GetAsync<List<LedgerStockValueRow>>(_client.HttpClient, StockValueBase(ledgerId));
            foreach (var row in rows.OrderByDescending(e => e.AsOfDate))
            {
                StockValues.Add(row);
            }
            if (StockValues.Count == 0)
            {
                StockValueMessage = "No closing stock value entered yet.";
            }
        }
        catch (Exception ex)
        {
            StockValueMessage = "Could not load the closing stock values: " + ErpApi.Friendly(ex);
        }
    }

    [RelayCommand]
    public async Task SaveStockValueAsync()
    {
        // The busy flag stops a second click from sending a second request while the first is
        // still running.
        if (IsStockValueBusy || !CanEditStockValues || EditingLedgerId is not Guid ledgerId)
        {
            return;
        }
        if (StockValueDate is not DateOnly date)
        {
            StockValueMessage = "Choose the date the value is as on.";
            return;
        }
        // Zero is allowed, so a stock value can be stated as nil on a date.
        if (StockValueAmount is not decimal amount || amount < 0)
        {
            StockValueMessage = "Enter the stock value (zero or more).";
            return;
        }

        IsStockValueBusy = true;
        try
        {
            // The request uses PUT with the date in it, so saving a date that already has a value
            // changes that value in place.
            await ErpApi.PutAsync<LedgerStockValueRow>(
                _client.HttpClient,
                StockValueBase(ledgerId),
                new
                {
                    companyId = GetCompanyId(),
                    ledgerId,
                    asOfDate = date.ToString("yyyy-MM-dd"),
                    value = Math.Round(amount, 2, MidpointRounding.AwayFromZero),
                    narration = string.IsNullOrWhiteSpace(StockValueNarration) ? null : StockValueNarration.Trim(),
                });

            StockValueAmount = null;
            StockValueNarration = string.Empty;
            // The list is reloaded before the message is set, because the reload clears the
            // message.
            await LoadStockValuesAsync();
            StockValueMessage = $"Saved: stock value as on {date:dd-MMM-yyyy}.";
        }
        catch (Exception ex)
        {
            StockValueMessage = ErpApi.Friendly(ex);
        }
        finally
        {
            IsStockValueBusy = false;
        }
    }

    [RelayCommand]
    public void EditStockValue(LedgerStockValueRow? row)
    {
        if (row == null)
        {
            return;
        }
        // Only the form is filled here. Nothing changes until Save, which saves against the date
        // shown in the box.
        StockValueDate = row.AsOfDate;
        StockValueAmount = row.Value;
        StockValueNarration = row.Narration ?? string.Empty;
        StockValueMessage = $"Change the value as on {row.AsOfDate:dd-MMM-yyyy} and press Save value.";
    }

    [RelayCommand]
    public async Task DeleteStockValueAsync(LedgerStockValueRow? row)
    {
        if (row == null || IsStockValueBusy || EditingLedgerId is not Guid ledgerId)
        {
            return;
        }
        IsStockValueBusy = true;
        try
        {
            // The response of DeleteAsync is not checked for a status here; only a thrown
            // exception reaches the catch.
            await _client.HttpClient.DeleteAsync($"{StockValueBase(ledgerId)}/{row.Id}");
            // Reloading clears the message, so the confirmation is set afterwards.
            await LoadStockValuesAsync();
            StockValueMessage = $"Removed the value as on {row.AsOfDate:dd-MMM-yyyy}.";
        }
        catch (Exception ex)
        {
            StockValueMessage = ErpApi.Friendly(ex);
        }
        finally
        {
            IsStockValueBusy = false;
        }
    }

    /// <summary>
    /// Picking a group for a new ledger turns bill-wise tracking on for a party and off for
    /// anything else. Outside of filling the form from code, the closing stock values of the
    /// ledger are loaded again for the group picked.
    /// </summary>
    partial void OnSelectedGroupChanged(AccountGroupDto? value)
    {
        RaiseSections();
        // Bill-wise is set from the group only for a brand-new ledger the user is filling in,
        // never while an existing one is being loaded.
        if (!_filling && IsCreateMode)
        {
            if (!EditingLedgerId.HasValue && value != null)
            {
                NewBillWise = Kind == LedgerKind.Party;
            }
        }
        if (!_filling)
        {
            // The load is started and not awaited, so the group box stays responsive. Errors are
            // caught inside the load.
            _ = LoadStockValuesAsync();
        }
    }

    /// <summary>
    /// A group that does not exist yet, made from the group box's own "Create new" row so the
    /// person filling in a ledger does not have to leave the form. Selects the new group when
    /// it is done.
    /// </summary>
    [RelayCommand]
    public async Task CreateGroupFromForm(object? request)
    {
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty)
        {
            return;
        }

        var group = await QuickMasterWindow.CreateAccountGroupAsync(
            _client, companyId, (request as SearchCreateRequest)?.Text);
        if (group == null)
        {
            return;
        }

        // The new group is added only if the list does not have it yet, and the list is rebuilt so
        // it stays in name order.
        if (Groups.All(g => g.Id != group.Id))
        {
            Groups = new ObservableCollection<AccountGroupDto>(
                Groups.Append(group).OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase));
        }

        // The group is picked from the list by id, so the box holds an object that is really in
        // its list.
        SelectedGroup = Groups.First(g => g.Id == group.Id);
    }

    [RelayCommand]
    public void ToggleCreateMode()
    {
        // A branch under HQ that may not add customers cannot open the form. Closing the form is
        // always allowed.
        if (BranchMasters.FromHq && !BranchMasters.AllowCustomers && !IsCreateMode)
        {
            StatusMessage = BranchMasters.Message;
            return;
        }
        IsCreateMode = !IsCreateMode;
        if (IsCreateMode)
        {
            EditingLedgerId = null;
            FormTitle = "Create New Ledger";
            ClearForm();
            // The page sticks around between clicks, so otherwise the group left over from
            // Alter sits in the box and gets filed against the next new ledger too.
            SelectedGroup = null;
        }
    }

    [RelayCommand]
    public void EditSelectedLedger()
    {
        if (SelectedLedger == null)
        {
            return;
        }

        var l = SelectedLedger;
        // The id is set before ClearForm, which does not reset it, so the group handler already
        // sees this as an alter.
        EditingLedgerId = l.Id;
        // Start from an empty form, so two edits in a row cannot share a leftover group,
        // expenses section or balance type.
        ClearForm();
        // The flag is set again because ClearForm clears it when it finishes.
        _filling = true;
        try
        {
            NewName = l.Name;
            NewAliases = string.Join(", ", LedgerAliasHelper.Parse(l.Alias));
            // A group that is missing from the list leaves the box empty, and ValidateForm then
            // asks for one.
            SelectedGroup = Groups.FirstOrDefault(g => g.Id == l.AccountGroupId);
            NewOpeningBalance = l.OpeningBalance;
            NewBalanceType = l.OpeningBalanceType;
            NewIsActive = l.IsActive;
            NewContactPerson = l.ContactPerson ?? string.Empty;
            NewAddress = l.Address ?? string.Empty;
            // A state on the ledger that is not in the list must still show.
            if (!string.IsNullOrWhiteSpace(l.State) && !States.Contains(l.State))
            {
                States.Add(l.State);
            }
            NewState = l.State ?? string.Empty;
            NewPinCode = l.PinCode ?? string.Empty;
            NewCountry = string.IsNullOrWhiteSpace(l.Country) ? "India" : l.Country;
            NewPhone = l.PhoneNumber ?? string.Empty;
            NewEmail = l.Email ?? string.Empty;
            NewWebsite = l.Website ?? string.Empty;
            // An older ledger with no stored registration is taken as Regular when it has a GSTIN,
            // and Unregistered otherwise.
            NewGstRegistrationType = l.GstRegistrationType
                ?? (string.IsNullOrWhiteSpace(l.Gstin)
                    ? GstRegistrationType.Unregistered
                    : GstRegistrationType.Regular);
            // The GSTIN is set while the form is being filled, so it does not overwrite the state
            // or PAN just loaded.
            NewGstin = l.Gstin ?? string.Empty;
            NewPan = l.Pan ?? string.Empty;
            NewGstRatePercent = l.GstRatePercent;
            NewBillWise = l.IsBillWiseTrackingEnabled;
            NewCostCentres = l.IsCostCentresApplicable;
            NewInterest = l.IsInterestApplicable;
            NewCreditLimit = l.CreditLimit;
            NewCreditDays = l.CreditPeriodDays;
            // A salesman who is no longer active is not in the list, so the box shows empty and
            // the next save clears the assignment.
            NewSalesman = l.AssignedExecutiveId is Guid sid ? Salesmen.FirstOrDefault(x => x.Id == sid) : null;
            NewRoute = _routeOfLedger.TryGetValue(l.Id, out var rid)
                ? RouteOptions.FirstOrDefault(o => o.Id == rid) ?? RouteOption.None
                : RouteOption.None;
            NewCustomerSubgroup = l.CustomerSubgroup ?? string.Empty;
            NewCrmStatus = string.IsNullOrWhiteSpace(l.CrmStatus) ? "Active" : l.CrmStatus;
            NewIndustry = l.Industry ?? string.Empty;
            NewBankName = l.BankName ?? string.Empty;
            NewBankAccountNumber = l.BankAccountNumber ?? string.Empty;
            NewBankIfsc = l.BankIfsc ?? string.Empty;
            NewBankBranch = l.BankBranch ?? string.Empty;
            NewIsTdsDeductable = l.IsTdsDeductable;
            NewTdsSection = l.TdsSection ?? string.Empty;
            NewTdsRatePercent = l.TdsRatePercent;
            NewIsTcsCollectable = l.IsTcsCollectable;
            NewTcsSection = l.TcsSection ?? string.Empty;
            NewTcsRatePercent = l.TcsRatePercent;
        }
        finally
        {
            _filling = false;
        }

        FormTitle = "Alter Ledger - " + l.Name;
        // The title is set after filling, so a save failure partway through never leaves the form
        // half open.
        IsCreateMode = true;
        // The group was set while filling, which loads nothing - so load the values here.
        _ = LoadStockValuesAsync();
    }

    [RelayCommand]
    public void CancelEdit()
    {
        // In spot mode the caller owns the form, so the cancel is passed on to it and nothing here
        // is reset.
        if (IsSpotMode)
        {
            SpotCancelled?.Invoke();
            return;
        }

        IsCreateMode = false;
        EditingLedgerId = null;
        FormTitle = "Create New Ledger";
        StockValues.Clear();
        StockValueMessage = null;
    }

    /// <summary>
    /// A blank box goes to the server as null, anything else trimmed (and upper-cased by U).
    /// </summary>
    private static string? T(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    private static string? U(string? v) => T(v)?.ToUpperInvariant();

    /// <summary>
    /// The checks worth catching at the desk rather than after a round trip to the server.
    /// </summary>
    public string? ValidateForm()
    {
        if (string.IsNullOrWhiteSpace(NewName))
        {
            return "Ledger name is required.";
        }
        // The group decides where the ledger sits in the tree.
        if (SelectedGroup == null)
        {
            return "Choose the group the ledger comes under (Under).";
        }
        if (NewOpeningBalance < 0)
        {
            return "Opening balance cannot be negative - pick Dr or Cr instead.";
        }

        var gstin = U(NewGstin);
        // This checks the GSTIN's layout only, with the fourteenth character always Z, not its
        // check digit.
        if (gstin != null && !System.Text.RegularExpressions.Regex.IsMatch(gstin,
                @"^\d{2}[A-Z]{5}\d{4}[A-Z]{1}[A-Z\d]{1}[Z]{1}[A-Z\d]{1}$"))
        {
            return "GSTIN must be 15 characters, e.g. 29ABCDE1234F1Z5.";
        }

        // A GSTIN only exists for someone GST-registered, and a registered party must have one
        // - otherwise this saves a GSTIN with a registration type that says there is none.
        if (gstin != null && NewGstRegistrationType is GstRegistrationType.Unregistered or GstRegistrationType.ConsumerEndUser)
        {
            return "A party with a GSTIN cannot be Unregistered / Consumer - choose its registration type.";
        }
        if (gstin == null && NewGstRegistrationType is GstRegistrationType.Regular or GstRegistrationType.Composition)
        {
            return $"Enter the GSTIN for a {NewGstRegistrationType} party, or choose Unregistered.";
        }

        var pan = U(NewPan);
        if (pan != null && !System.Text.RegularExpressions.Regex.IsMatch(pan,
                @"^[A-Z]{5}[0-9]{4}[A-Z]$"))
        {
            return "PAN must look like ABCDE1234F.";
        }

        // A PIN is a 6-digit number in India, so it is only checked there.
        var pin = T(NewPinCode);
        // A blank country counts as India, so the PIN is checked there too.
        if (pin != null && string.Equals(T(NewCountry) ?? "India", "India", StringComparison.OrdinalIgnoreCase)
            && !System.Text.RegularExpressions.Regex.IsMatch(pin, @"^[1-9][0-9]{5}$"))
        {
            return "PIN code must be 6 digits.";
        }

        var ifsc = U(NewBankIfsc);
        if (ifsc != null && !System.Text.RegularExpressions.Regex.IsMatch(ifsc,
                @"^[A-Z]{4}0[A-Z0-9]{6}$"))
        {
            return "IFSC must look like HDFC0001234.";
        }

        // Otherwise "x.com" in the Email box is accepted and only turns up later, when a mail
        // tries to send to nobody.
        var email = T(NewEmail);
        if (email != null && (!email.Contains('@') || email.Contains(' ')))
        {
            return "Email address does not look right.";
        }
        // A null credit limit or credit period compares false and passes.
        if (NewCreditLimit < 0 || NewCreditDays < 0)
        {
            return "Credit limit and credit period cannot be negative.";
        }
        if (NewCreditDays is decimal days && days != Math.Floor(days))
        {
            return "Credit period is a whole number of days.";
        }
        if (NewGstRatePercent is < 0 or > 100 || NewTdsRatePercent is < 0 or > 100 || NewTcsRatePercent is < 0 or > 100)
        {
            return "Rates must be between 0 and 100 %.";
        }
        if (NewIsTdsDeductable && T(NewTdsSection) == null)
        {
            return "Enter the TDS section (e.g. 194C) or turn TDS off.";
        }
        if (NewIsTcsCollectable && T(NewTcsSection) == null)
        {
            return "Enter the TCS section (e.g. 206C(1H)) or turn TCS off.";
        }

        return null;
    }

    /// <summary>Comma-separated in the box, clean list for the server.</summary>
    private List<string> AliasList() =>
        (NewAliases ?? string.Empty)
            .Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    [RelayCommand]
    public async Task SaveLedgerAsync()
    {
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty)
        {
            StatusMessage = "Open a company first.";
            return;
        }

        var problem = ValidateForm();
        if (problem != null)
        {
            StatusMessage = problem;
            return;
        }

        var group = SelectedGroup!;

        // Old and new account group both, so a ledger cannot be moved out of a group it may
        // not leave any more than into one.
        Guid? oldGroupId = EditingLedgerId is Guid editing
            ? _allLedgers.FirstOrDefault(l => l.Id == editing)?.AccountGroupId ?? Guid.Empty
            : null;
        // This runs after validation, so the refusal message never hides a form error.
        if (BranchMasters.LedgerRefusal(group.Id, oldGroupId, Groups) is string refusal)
        {
            StatusMessage = refusal;
            return;
        }

        var gstin = U(NewGstin);
        // The cast truncates, but ValidateForm has already refused a fractional day count, so for
        // example 30.0 becomes 30 and nothing is lost.
        int? creditDays = NewCreditDays is decimal d ? (int)d : null;

        IsLoading = true;
        try
        {
            if (EditingLedgerId is Guid ledgerId)
            {
                var updated = await _client.Ledgers.UpdateAsync(companyId, ledgerId, new UpdateLedgerCommand(
                    companyId,
                    ledgerId,
                    NewName.Trim(),
                    group.Id,
                    NewOpeningBalance,
                    NewBalanceType,
                    NewBillWise,
                    NewCostCentres,
                    NewInterest,
                    NewCreditLimit,
                    creditDays,
                    gstin,
                    new GstRegistrationType?(NewGstRegistrationType),
                    T(NewState),
                    T(NewAddress),
                    T(NewPinCode),
                    U(NewPan),
                    T(NewEmail),
                    T(NewPhone),
                    T(NewBankName),
                    T(NewBankAccountNumber),
                    U(NewBankIfsc),
                    T(NewBankBranch),
                    NewIsActive,
                    NewIsTdsDeductable,
                    NewIsTdsDeductable ? T(NewTdsSection) : null,
                    NewIsTdsDeductable ? NewTdsRatePercent : null,
                    NewIsTcsCollectable,
                    NewIsTcsCollectable ? T(NewTcsSection) : null,
                    NewIsTcsCollectable ? NewTcsRatePercent : null,
                    T(NewContactPerson),
                    T(NewCountry),
                    T(NewWebsite),
                    T(NewIndustry),
                    T(NewCrmStatus),
                    T(NewCustomerSubgroup),
                    NewSalesman?.Name,
                    NewSalesman?.Id,
                    AliasList(),
                    NewGstRatePercent));
                // The route is saved after the ledger itself and its failure only adds a note to
                // the status, so a saved ledger is never reported as a failed save because of its
                // route.
                var routeNote = await TrySaveRouteAsync(companyId, updated.Id, NewRoute);
                var index = _allLedgers.FindIndex(l => l.Id == updated.Id);
                // A ledger that is missing from the cached list is not added back, and only the
                // search is rerun over what is there.
                if (index >= 0) _allLedgers[index] = updated;
                ApplySearch();
                // This is set after ApplySearch, which builds a fresh collection, so the new
                // object is the one selected.
                SelectedLedger = updated;
                if (IsSpotMode)
                {
                    SpotCreated?.Invoke(updated);
                }
                else
                {
                    CancelEdit();
                    StatusMessage = $"Updated ledger '{updated.Name}'.{routeNote}";
                }
            }
            else
            {
                var created = await _client.Ledgers.CreateAsync(companyId, new CreateLedgerCommand(
                    companyId,
                    NewName.Trim(),
                    group.Id,
                    NewOpeningBalance,
                    NewBalanceType,
                    NewBillWise,
                    NewCostCentres,
                    NewCreditLimit,
                    creditDays,
                    gstin,
                    NewGstRegistrationType,
                    T(NewState),
                    T(NewAddress),
                    T(NewEmail),
                    T(NewPhone),
                    T(NewPinCode),
                    U(NewPan),
                    NewIsTdsDeductable,
                    NewIsTdsDeductable ? T(NewTdsSection) : null,
                    NewIsTdsDeductable ? NewTdsRatePercent : null,
                    NewIsTcsCollectable,
                    NewIsTcsCollectable ? T(NewTcsSection) : null,
                    NewIsTcsCollectable ? NewTcsRatePercent : null,
                    T(NewContactPerson),
                    T(NewCountry),
                    T(NewWebsite),
                    T(NewIndustry),
                    T(NewCrmStatus),
                    T(NewCustomerSubgroup),
                    NewSalesman?.Name,
                    NewSalesman?.Id,
                    AliasList(),
                    NewGstRatePercent,
                    T(NewBankName),
                    T(NewBankAccountNumber),
                    U(NewBankIfsc),
                    T(NewBankBranch),
                    NewInterest));
                // A new ledger has no row in the route map, so any route other than None is sent
                // to the route API here.
                var routeNote = await TrySaveRouteAsync(companyId, created.Id, NewRoute);
                // The create command has no active flag (it defaults to active), so an
                // inactive ledger is made and then switched off - otherwise the checkbox would
                // quietly do nothing on a new ledger.
                if (!NewIsActive)
                {
                    // The active flag is switched off through an update built from the ledger the
                    // server just returned, so every other field is kept exactly as it was
                    // created.
                    created = await _client.Ledgers.UpdateAsync(
                        companyId, created.Id, UpdateFrom(created, isActive: false));
                }
                // The new ledger goes to the top of both lists directly, without rerunning the
                // search, so it shows even when it does not match the words in the search box.
                _allLedgers.Insert(0, created);
                Ledgers.Insert(0, created);
                SelectedLedger = created;
                if (IsSpotMode)
                {
                    SpotCreated?.Invoke(created);
                }
                else
                {
                    CancelEdit();
                    StatusMessage = $"Created ledger '{created.Name}'.{routeNote}";
                }
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Save failed: " + ErpApi.Friendly(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// An update command carrying the ledger as it stands, with only the active flag or the
    /// salesman changed.
    /// </summary>
    public static UpdateLedgerCommand UpdateFrom(LedgerDto l, bool? isActive = null, SalesmanDto? salesman = null, bool setSalesman = false) => new(
        l.CompanyId,
        l.Id,
        l.Name,
        l.AccountGroupId,
        l.OpeningBalance,
        l.OpeningBalanceType,
        l.IsBillWiseTrackingEnabled,
        l.IsCostCentresApplicable,
        l.IsInterestApplicable,
        l.CreditLimit,
        l.CreditPeriodDays,
        l.Gstin,
        l.GstRegistrationType,
        l.State,
        l.Address,
        l.PinCode,
        l.Pan,
        l.Email,
        l.PhoneNumber,
        l.BankName,
        l.BankAccountNumber,
        l.BankIfsc,
        l.BankBranch,
        isActive ?? l.IsActive,
        l.IsTdsDeductable,
        l.TdsSection,
        l.TdsRatePercent,
        l.IsTcsCollectable,
        l.TcsSection,
        l.TcsRatePercent,
        l.ContactPerson,
        l.Country,
        l.Website,
        l.Industry,
        l.CrmStatus,
        l.CustomerSubgroup,
        // The name and the id are set or left together.
        setSalesman ? salesman?.Name : l.AssignedExecutive,
        setSalesman ? salesman?.Id : l.AssignedExecutiveId,
        LedgerAliasHelper.Parse(l.Alias).ToList(),
        l.GstRatePercent);

    private async Task<string> TrySaveRouteAsync(Guid companyId, Guid ledgerId, RouteOption? picked)
    {
        try
        {
            await SaveRouteAsync(companyId, ledgerId, picked);
            return string.Empty;
        }
        catch (Exception ex)
        {
            return " The route was not set: " + ErpApi.Friendly(ex);
        }
    }

    /// <summary>How many rows are ticked - the delete button and its ask change with it.</summary>
    public string PickedText => _picked.Count <= 1 ? "Ctrl + click or Shift + click to select several" : $"{_picked.Count:N0} selected";

    /// <summary>"Delete Ledger" for one row, "Delete 30 Ledgers" for several.</summary>
    public string DeleteButtonText => _picked.Count <= 1 ? "Delete Ledger" : $"Delete {_picked.Count:N0} Ledgers";

    /// <summary>
    /// What the delete button is about to remove - named, so the question before it says
    /// what is actually going rather than "this ledger".
    /// </summary>
    public string? DeleteQuestion(string commandName) => commandName switch
    {
        nameof(DeleteSelectedLedgerCommand) when _picked.Count > 1 => $"Delete the {_picked.Count:N0} selected ledgers?",
        nameof(DeleteSelectedLedgerCommand) when SelectedLedger != null => $"Delete the ledger \"{SelectedLedger.Name}\"?",
        _ => null,
    };

    /// <summary>
    /// From the list's selection, which holds every row ticked - a ctrl+click or shift+click run
    /// deletes them all in one go, and one ticked row deletes that.
    /// </summary>
    public void SetPicked(IEnumerable<LedgerDto> rows)
    {
        _picked = rows.ToList();
        OnPropertyChanged(nameof(PickedText));
        OnPropertyChanged(nameof(DeleteButtonText));
    }

    private List<LedgerDto> _picked = new();

    [RelayCommand]
    public async Task DeleteSelectedLedgerAsync()
    {
        // Several ticked rows go to a single bulk delete. One ticked row or none falls back to the
        // selected ledger.
        if (_picked.Count > 1)
        {
            await DeletePickedAsync();
            return;
        }
        if (SelectedLedger == null)
        {
            StatusMessage = "Select a ledger (Ctrl + click for several) to delete.";
            return;
        }

        var companyId = GetCompanyId();
        if (companyId == Guid.Empty)
        {
            return;
        }
        // The same group is passed as old and new, so this asks only whether the branch may touch
        // the ledger at all.
        if (BranchMasters.LedgerRefusal(
                SelectedLedger.AccountGroupId, SelectedLedger.AccountGroupId, Groups) is string refusal)
        {
            StatusMessage = refusal;
            return;
        }

        IsLoading = true;
        try
        {
            await _client.Ledgers.DeleteAsync(companyId, SelectedLedger.Id);
            // Removal goes by reference, so the object has to be the same one held in both lists.
            _allLedgers.Remove(SelectedLedger);
            Ledgers.Remove(SelectedLedger);
            SelectedLedger = null;
            CancelEdit();
            // The server may either delete the ledger or move it to the Recycle Bin, so the
            // message names both.
            StatusMessage = "Ledger deleted / moved to Recycle Bin.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Delete failed: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// One request, not one per ledger.
    /// </summary>
    private async Task DeletePickedAsync()
    {
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty)
        {
            return;
        }

        // A copy is taken, because SetPicked below replaces the list during the delete.
        var picked = _picked.ToList();
        // One refused ledger stops the whole batch before any request is sent.
        foreach (var l in picked)
        {
            if (BranchMasters.LedgerRefusal(l.AccountGroupId, l.AccountGroupId, Groups) is string refusal)
            {
                StatusMessage = l.Name + ": " + refusal;
                return;
            }
        }

        IsLoading = true;
        try
        {
            // The server reports how many it removed, which can be fewer than were picked, but
            // every picked row is dropped from the screen anyway.
            var removed = await _client.Ledgers.DeleteManyAsync(companyId, picked.Select(l => l.Id).ToList());
            foreach (var l in picked)
            {
                _allLedgers.Remove(l);
                Ledgers.Remove(l);
            }
            SelectedLedger = null;
            SetPicked(Array.Empty<LedgerDto>());
            CancelEdit();
            StatusMessage = $"{removed:N0} ledger(s) deleted / moved to Recycle Bin.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Delete failed: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task EnsureRoundOffAsync()
    {
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty)
        {
            return;
        }

        try
        {
            var ledger = await _client.Ledgers.EnsureRoundOffAsync(companyId);
            StatusMessage = "Round Off ledger ensured: " + ledger.Name;
            // The full list is reloaded so the ledger shows, whether it was made just now or
            // already existed.
            await LoadLedgersAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Ensure failed: " + ex.Message;
        }
    }

    [RelayCommand]
    public void Back()
    {
        _mainViewModel.NavigateToAccountMaster();
    }

    /// <summary>True once the form was opened from another screen to create or alter a ledger on the spot.</summary>
    public bool IsSpotMode { get; private set; }

    /// <summary>
    /// When the form could not open, the last status message is handed to the caller as the reason.
    /// </summary>
    public string? SpotRefusal => IsCreateMode ? null : !string.IsNullOrWhiteSpace(StatusMessage) ? StatusMessage : "This master cannot be created here.";

    public event Action<object>? SpotCreated;
    public event Action? SpotCancelled;

    public async Task BeginSpotAsync(string name, string? groupName, string? mobile = null, string? title = null)
    {
        IsSpotMode = true;
        await LoadLedgersAsync();
        // The form is only opened, never toggled closed, and it may still stay closed if the
        // branch refuses.
        if (!IsCreateMode) ToggleCreateMode();
        if (!IsCreateMode) return;

        StatusMessage = string.Empty;
        FormTitle = title ?? "Create New Ledger";
        NewName = name?.Trim() ?? string.Empty;
        // A ledger made from a caller's "mobile no" box carries that number on the ledger itself.
        if (!string.IsNullOrWhiteSpace(mobile))
        {
            NewPhone = mobile.Trim();
        }

        // At an HO a customer is filed under Sundry Debtors; elsewhere it is whatever the
        // caller asked for. A group that did not load is simply left.
        string? wanted = BranchMasters.FromHq ? "Sundry Debtors" : groupName;
        if (!string.IsNullOrWhiteSpace(wanted))
        {
            // A name that matches no group keeps whatever group is already set.
            SelectedGroup = Groups.FirstOrDefault(g =>
                    string.Equals(g.Name, wanted, StringComparison.OrdinalIgnoreCase))
                ?? SelectedGroup;
        }
    }

    /// <summary>
    /// Fills the bank boxes from details already known, so they need not be typed twice.
    /// Only ever for a ledger being created - altering one must not rewrite its details.
    /// </summary>
    public void PrefillBankDetails(BankDetails details)
    {
        // Only a form that is open and creating a new ledger is filled.
        if (!IsCreateMode || EditingLedgerId != null)
        {
            return;
        }
        NewBankName = details.BankName?.Trim() ?? string.Empty;
        NewBankAccountNumber = details.AccountNumber?.Trim() ?? string.Empty;
        NewBankIfsc = details.Ifsc?.Trim().ToUpperInvariant() ?? string.Empty;
        NewBankBranch = details.Branch?.Trim() ?? string.Empty;
    }

    public async Task BeginSpotAlterAsync(Guid ledgerId)
    {
        IsSpotMode = true;
        await LoadLedgersAsync();
        // The ledger is looked up in the freshly loaded list, so an id deleted elsewhere is
        // reported instead of opened.
        var ledger = _allLedgers.FirstOrDefault(l => l.Id == ledgerId);
        if (ledger == null)
        {
            StatusMessage = "This ledger was not found - it may have been deleted on another counter.";
            return;
        }
        // A ledger this branch may not change is not opened for altering.
        if (BranchMasters.LedgerRefusal(ledger.AccountGroupId, ledger.AccountGroupId, Groups) is string refusal)
        {
            StatusMessage = refusal;
            return;
        }

        SelectedLedger = ledger;
        // This goes through the normal alter path, which opens the form and loads its stock
        // values.
        EditSelectedLedger();
        // The status is cleared after opening, so the caller does not take the load message as a
        // refusal.
        StatusMessage = string.Empty;
    }
}
