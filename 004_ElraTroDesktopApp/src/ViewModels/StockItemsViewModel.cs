/*
 * Runs the stock item master screen. It loads a company's items, units, item groups, categories
 * and GST rates from the API, builds one row view model per item, and runs a single form that both
 * creates and edits items. Every built row is kept in _allRows, and StockItemRows holds a filtered
 * view of it that ApplySearch rebuilds whenever the search words, the favourites filter or a row's
 * star changes. The form's pricing fields are linked by property-change hooks that re-derive
 * tax-inclusive rates and margins, and the shared _isUpdatingMath flag stops those hooks from
 * re-triggering one another. LoadStockItemsAsync must run before editing or saving, because the
 * form looks up full DTOs in StockItems and matches units, groups and categories against the
 * loaded lists; spot mode lets another screen open the form and get the result back through
 * events.
 */
using System.Collections.ObjectModel;
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Client;
using Avalonia.Input;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Inventory.Commands;
using BranoRel.Application.Features.Inventory.Barcodes;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Domain.Enums;
using BranoRel.Application.Features.Ledgers.Dtos;
using ElraTro.Desktop.App.Views;
using BranoRel.Application.Features.Inventory.GstRates;
using BranoRel.Application.Features.Reports.Common;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>One item in the costing-method picker on the item master.</summary>
public record CostingChoice(StockCostingMethod? Method, string Name, string Description)
{
    /// <summary>How the entry shows in the picker - name plus what it does.</summary>
    public override string ToString() => $"{Name}  -  {Description}";
}

/// <summary>ViewModel for the Stock Items (Item Master) window.</summary>
public partial class StockItemsViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, IDeleteQuestion, ISpotCreateForm
{
    /// <summary>
    /// Used for the inventory and ledger calls, and its HttpClient carries the barcode rule reads
    /// and barcode generation requests.
    /// </summary>
    private readonly IElraTroClient _client;
    /// <summary>
    /// Holds the active company id and each column's visibility, under keys of the form
    /// "elratro.columns.stockItems.&lt;Column&gt;".
    /// </summary>
    private readonly ISettingsStore    _settings;
    /// <summary>
    /// Used only by Back, to navigate away from this screen.
    /// </summary>
    private readonly MainWindowViewModel _mainViewModel;
    /// <summary>
    /// Watches the form's fields after construction; HasUnsavedChanges reads it together with
    /// IsCreateMode.
    /// </summary>
    private readonly FormChangeTracker _changes;

    /// <summary>
    /// The rows currently shown. ApplySearch replaces the whole collection, and its entries are the
    /// same row instances held in _allRows.
    /// </summary>
    [ObservableProperty] private ObservableCollection<StockItemRowViewModel> _stockItemRows = [];
    /// <summary>
    /// The DTOs exactly as the API returned them. Edit, save and the barcode rule look an item up
    /// here by id for data the rows don't carry, such as the costing method, the category and the
    /// saved barcode.
    /// </summary>
    [ObservableProperty] private ObservableCollection<StockItemDto>          _stockItems    = [];
    [ObservableProperty] private ObservableCollection<UnitDto>               _units         = [];
    [ObservableProperty] private ObservableCollection<StockItemGroupDto>     _itemGroups    = [];
    /// <summary>
    /// The server's list replaces this in LoadStockItemsAsync, and OfferGstRate inserts extra rates
    /// into it in ascending order.
    /// </summary>
    [ObservableProperty] private ObservableCollection<decimal>               _availableGstRates =
        new(StandardGstRates.All); // until the server's list loads - the built-in slabs
    [ObservableProperty] private StockItemRowViewModel?                      _selectedStockItemRow;
    [ObservableProperty] private UnitDto?                                    _selectedUnit;
    [ObservableProperty] private UnitDto?                                    _selectedAlternateUnit;
    [ObservableProperty] private StockItemGroupDto?                          _selectedItemGroup;
    [ObservableProperty] private ObservableCollection<StockCategoryDto>       _stockCategories   = [];
    [ObservableProperty] private StockCategoryDto?                            _selectedStockCategory;
    [ObservableProperty] private bool                                        _isLoading;
    /// <summary>
    /// ApplySearch splits this on spaces, and a row is shown only when every word matches one of
    /// its fields.
    /// </summary>
    [ObservableProperty] private string                                      _searchTerm    = string.Empty;
    [ObservableProperty] private bool                                        _favoritesOnly;
    [ObservableProperty] private string?                                     _statusMessage;

    /// <summary>
    /// Every row built for the loaded company, whatever the filters. Search, the favourite count,
    /// the tick counts and deletes all read this list, so a row ticked while hidden by a filter
    /// still counts.
    /// </summary>
    private List<StockItemRowViewModel> _allRows = new();
    /// <summary>
    /// The rule that rows consult to lock their barcode cell. RefreshBarcodeRuleAsync updates it
    /// only when the rule it reads is Known, so a failed read keeps the last known rule.
    /// </summary>
    private BarcodeFormRule _listBarcodeRule = BarcodeFormRule.Unknown;

    /// <summary>
    /// Both hooks re-filter the in-memory rows straight away, so every keystroke in the search box
    /// rebuilds the shown list without a server call.
    /// </summary>
    partial void OnSearchTermChanged(string value) => ApplySearch();
    partial void OnFavoritesOnlyChanged(bool value) => ApplySearch();

    /// <summary>The POS favourite count, shown on the list's button.</summary>
    public int FavoritesCount => _allRows.Count(r => r.IsFavorite);
    /// <summary>
    /// This label and FavoritesCount are computed, so nothing announces their changes
    /// automatically; ApplySearch and each row's favourite handler raise them by hand.
    /// </summary>
    public string FavoritesLabel => $"⭐ POS Favourites ({FavoritesCount})";

    /// <summary>
    /// The property's change hook runs only when the value actually differs, so pressing the button
    /// for the filter already in force does not re-filter.
    /// </summary>
    [RelayCommand] private void ShowAllItems()       => FavoritesOnly = false;
    [RelayCommand] private void ShowFavoriteItems()  => FavoritesOnly = true;

    /// <summary>Hooks a row's favourite toggle to the count labels, and - when showing just the
    ///     POS favourites - refreshes the list so a row whose star was removed drops out.</summary>
    private void WireRow(StockItemRowViewModel row)
    {
        // A delegate rather than a stored value, so each row reads _listBarcodeRule at the moment
        // it checks; a rule loaded later takes effect on rows that already exist.
        row.BarcodeLocked = () => _listBarcodeRule.Auto;
        // Adds one handler per call. Rows are wired once, when they are built at load or at save.
        row.FavoriteChanged += _ =>
        {
            OnPropertyChanged(nameof(FavoritesCount));
            OnPropertyChanged(nameof(FavoritesLabel));
            // Without this re-filter, a row whose star was just removed would stay visible under
            // the favourites filter until the next search.
            if (FavoritesOnly) ApplySearch();
        };
    }

    /// <summary>Shows only the rows that match every word of the search, searching the
    ///     already-built rows instead of fetching again.</summary>
    private void ApplySearch()
    {
        // A null term counts as empty. RemoveEmptyEntries turns "  steel   rod " into ["steel",
        // "rod"], and a term of only spaces gives no words, which shows the whole source.
        var words = (SearchTerm ?? string.Empty)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // The highlighted row is read before the list is rebuilt below, so it can be kept.
        var keepSelected = SelectedStockItemRow;
        // Raised here because ApplySearch runs after every load, save and favourite toggle, which
        // are the points where the count can change.
        OnPropertyChanged(nameof(FavoritesCount));
        OnPropertyChanged(nameof(FavoritesLabel));

        // "Favourites only" is a VIEW filter, independent of the search box.
        IEnumerable<StockItemRowViewModel> source = FavoritesOnly
            ? _allRows.Where(r => r.IsFavorite)
            : _allRows;

        // Words may match different fields. For ["steel", "12"], a row named "Steel Rod" with part
        // number "SR-12" is kept, while a "Steel Rod" with no "12" in any searched field is
        // dropped. The collection is replaced rather than cleared, so the binding sees a single
        // property change.
        StockItemRows = new ObservableCollection<StockItemRowViewModel>(
            words.Length == 0
                ? source
                : source.Where(r => words.All(w =>
                    ContainsWord(r.Name, w) || ContainsWord(r.AliasesText, w) || ContainsWord(r.PartNumber, w)
                    || ContainsWord(r.Barcode, w) || ContainsWord(r.HsnCode, w) || ContainsWord(r.ItemGroupName, w))));

        // Re-select the row that was highlighted, if it is still shown.
        if (keepSelected is not null && StockItemRows.Contains(keepSelected))
            SelectedStockItemRow = keepSelected;

        // The count message is written only while searching; with an empty search, the previous
        // status message stays.
        if (words.Length != 0)
            StatusMessage = $"{StockItemRows.Count} of {_allRows.Count} stock items match '{SearchTerm.Trim()}'.";
    }

    /// <summary>
    /// True whenever the form is shown, for creating and editing alike. EditingStockItemId tells
    /// them apart: null means create, and a value means editing that item.
    /// </summary>
    [ObservableProperty] private bool                                        _isCreateMode;
    [ObservableProperty] private Guid?                                       _editingStockItemId;
    /// <summary>
    /// Written only by ValidateHsn, together with IsHsnValid; saving does not read either of them.
    /// </summary>
    [ObservableProperty] private string?                                     _hsnValidationMessage;
    [ObservableProperty] private bool                                        _isHsnValid;

    // ---- Column visibility (appearance settings) -------------------
    [ObservableProperty] private bool _showColItemName        = true;
    [ObservableProperty] private bool _showColAliases         = true;
    [ObservableProperty] private bool _showColPartNo          = true;
    [ObservableProperty] private bool _showColPrimaryUnit     = true;
    [ObservableProperty] private bool _showColAlternateUnit   = true;
    [ObservableProperty] private bool _showColConversion      = true;
    [ObservableProperty] private bool _showColItemGroup       = true;
    [ObservableProperty] private bool _showColHsnCode         = true;
    [ObservableProperty] private bool _showColGstRate         = true;
    [ObservableProperty] private bool _showColPurchaseBaseRate = true;
    [ObservableProperty] private bool _showColPurchaseInclTax  = true;
    [ObservableProperty] private bool _showColMarginPercent    = true;
    [ObservableProperty] private bool _showColMarginValue      = true;
    [ObservableProperty] private bool _showColSalesBaseRate    = true;
    [ObservableProperty] private bool _showColSalesInclTax     = true;
    [ObservableProperty] private bool _showColMrp              = true;
    [ObservableProperty] private bool _showColBarcode          = true;
    [ObservableProperty] private bool _showColActive           = true;

    /// <summary>
    /// A missing key reads as null and falls back to true, so every column is visible by default.
    /// Each assignment that changes a value fires its change hook, which writes the same value back
    /// to the store.
    /// </summary>
    private void LoadColumnVisibilitySettings()
    {
        ShowColItemName         = _settings.Get<bool?>("elratro.columns.stockItems.ItemName")          ?? true;
        ShowColAliases          = _settings.Get<bool?>("elratro.columns.stockItems.Aliases")           ?? true;
        ShowColPartNo           = _settings.Get<bool?>("elratro.columns.stockItems.PartNo")            ?? true;
        ShowColPrimaryUnit      = _settings.Get<bool?>("elratro.columns.stockItems.PrimaryUnit")       ?? true;
        ShowColAlternateUnit    = _settings.Get<bool?>("elratro.columns.stockItems.AlternateUnit")     ?? true;
        ShowColConversion       = _settings.Get<bool?>("elratro.columns.stockItems.Conversion")        ?? true;
        ShowColItemGroup        = _settings.Get<bool?>("elratro.columns.stockItems.ItemGroup")         ?? true;
        ShowColHsnCode          = _settings.Get<bool?>("elratro.columns.stockItems.HsnCode")           ?? true;
        ShowColGstRate          = _settings.Get<bool?>("elratro.columns.stockItems.GstRate")           ?? true;
        ShowColPurchaseBaseRate = _settings.Get<bool?>("elratro.columns.stockItems.PurchaseBaseRate")  ?? true;
        ShowColPurchaseInclTax  = _settings.Get<bool?>("elratro.columns.stockItems.PurchaseInclTax")   ?? true;
        ShowColMarginPercent    = _settings.Get<bool?>("elratro.columns.stockItems.MarginPercent")     ?? true;
        ShowColMarginValue      = _settings.Get<bool?>("elratro.columns.stockItems.MarginValue")       ?? true;
        ShowColSalesBaseRate    = _settings.Get<bool?>("elratro.columns.stockItems.SalesBaseRate")     ?? true;
        ShowColSalesInclTax     = _settings.Get<bool?>("elratro.columns.stockItems.SalesInclTax")      ?? true;
        ShowColMrp              = _settings.Get<bool?>("elratro.columns.stockItems.Mrp")               ?? true;
        ShowColBarcode          = _settings.Get<bool?>("elratro.columns.stockItems.Barcode")           ?? true;
        ShowColActive           = _settings.Get<bool?>("elratro.columns.stockItems.Active")            ?? true;
    }

    /// <summary>
    /// The key is built from the column name, so the names passed here must match the keys read in
    /// LoadColumnVisibilitySettings; for example "Mrp" gives "elratro.columns.stockItems.Mrp".
    /// </summary>
    private void SaveColVisibility(string colName, bool value)
        => _settings.Set($"elratro.columns.stockItems.{colName}", value);

    /// <summary>
    /// Each column toggle is saved the moment it changes.
    /// </summary>
    partial void OnShowColItemNameChanged(bool value)        => SaveColVisibility("ItemName", value);
    partial void OnShowColAliasesChanged(bool value)         => SaveColVisibility("Aliases", value);
    partial void OnShowColPartNoChanged(bool value)          => SaveColVisibility("PartNo", value);
    partial void OnShowColPrimaryUnitChanged(bool value)     => SaveColVisibility("PrimaryUnit", value);
    partial void OnShowColAlternateUnitChanged(bool value)   => SaveColVisibility("AlternateUnit", value);
    partial void OnShowColConversionChanged(bool value)      => SaveColVisibility("Conversion", value);
    partial void OnShowColItemGroupChanged(bool value)       => SaveColVisibility("ItemGroup", value);
    partial void OnShowColHsnCodeChanged(bool value)         => SaveColVisibility("HsnCode", value);
    partial void OnShowColGstRateChanged(bool value)         => SaveColVisibility("GstRate", value);
    partial void OnShowColPurchaseBaseRateChanged(bool value)=> SaveColVisibility("PurchaseBaseRate", value);
    partial void OnShowColPurchaseInclTaxChanged(bool value) => SaveColVisibility("PurchaseInclTax", value);
    partial void OnShowColMarginPercentChanged(bool value)   => SaveColVisibility("MarginPercent", value);
    partial void OnShowColMarginValueChanged(bool value)     => SaveColVisibility("MarginValue", value);
    partial void OnShowColSalesBaseRateChanged(bool value)   => SaveColVisibility("SalesBaseRate", value);
    partial void OnShowColSalesInclTaxChanged(bool value)    => SaveColVisibility("SalesInclTax", value);
    partial void OnShowColMrpChanged(bool value)             => SaveColVisibility("Mrp", value);
    partial void OnShowColBarcodeChanged(bool value)         => SaveColVisibility("Barcode", value);
    partial void OnShowColActiveChanged(bool value)          => SaveColVisibility("Active", value);

    /// <summary>Adds a rate to the GST picker's list (if it's missing) and keeps it sorted.
    ///     Used for an item's own stored rate AND for a ledger's loaded rate - they can be
    ///     any percent, not only the standard slabs.</summary>
    private void OfferGstRate(decimal? rate)
    {
        // A null rate, or one already listed, returns early, so the list never holds duplicates.
        if (rate is not { } r || AvailableGstRates.Contains(r)) return;
        // A linear scan finds the first entry that is not below r and inserts r there. For a list
        // [5, 12, 18] and r = 15, the scan stops at index 2, giving [5, 12, 15, 18]. This relies
        // on the list already being in ascending order, which LoadStockItemsAsync ensures.
        var i = 0;
        while (i < AvailableGstRates.Count && AvailableGstRates[i] < r) i++;
        AvailableGstRates.Insert(i, r);   // keep the list in order
    }

    /// <summary>The chosen costing method as the API spells it - "Default" follows the company's.</summary>
    private string CostingApiValue => NewCostingChoice?.Method?.ToString() ?? "Default";

    /// <summary>Reads the company's Barcode Generation Setting and applies it to the form.</summary>
    private async Task RefreshBarcodeRuleAsync()
    {
        // Locks the barcode field and the generate button while the rule is read, so they can't be
        // used under a stale rule during the request.
        BarcodeEditable    = false;
        CanGenerateBarcode = false;
        BarcodeHint        = "Reading the Barcode Generation Setting…";
        // The form's rule is always replaced, even by an unknown one, while the list's rule
        // changes only on a known result.
        _barcodeRule = await BarcodeFormRule.LoadAsync(_client.HttpClient, GetCompanyId());
        if (_barcodeRule.Known) _listBarcodeRule = _barcodeRule;
        ApplyBarcodeRule();
    }

    /// <summary>
    /// Sets the barcode field's editability, the generate button, the hint and the caption from
    /// _barcodeRule, for the form's current create or edit state.
    /// </summary>
    private void ApplyBarcodeRule()
    {
        var editing = EditingStockItemId.HasValue;
        // The saved barcode comes from the stored DTO, not from the form field, so a barcode just
        // typed or generated does not count as saved.
        var savedBarcode = editing
            ? StockItems.FirstOrDefault(d => d.Id == EditingStockItemId!.Value)?.Barcode
            : null;
        BarcodeEditable    = _barcodeRule.Editable;
        CanGenerateBarcode = _barcodeRule.CanGenerate(editing, savedBarcode);
        BarcodeHint        = _barcodeRule.Hint(editing, savedBarcode);
        BarcodeCaption     = _barcodeRule.Auto ? "Barcode (Auto)" : "Barcode (EAN / Code-128)";
    }

    // Form fields
    [ObservableProperty] private string _formTitle      = "Create New Stock Item";
    [ObservableProperty] private string _newName        = string.Empty;
    [ObservableProperty] private string _newAliases     = string.Empty;
    [ObservableProperty] private string _newPartNumber  = string.Empty;
    [ObservableProperty] private string _newBarcode     = string.Empty;
    /// <summary>
    /// These three are written by RefreshBarcodeRuleAsync and ApplyBarcodeRule, never by the user.
    /// </summary>
    [ObservableProperty] private bool   _barcodeEditable;
    [ObservableProperty] private bool   _canGenerateBarcode;
    [ObservableProperty] private string _barcodeHint    = string.Empty;
    // The barcode field's caption - names the kind of barcode the company's setting expects.
    [ObservableProperty] private string _barcodeCaption = "Barcode";
    /// <summary>
    /// Besides driving the form's barcode controls, this decides on create whether a typed barcode
    /// is sent: under Auto, null is sent instead.
    /// </summary>
    private BarcodeFormRule _barcodeRule = BarcodeFormRule.Unknown;   // of the open company
    /// <summary>
    /// The opening quantity and rate go only into the create command; the update path does not send
    /// them.
    /// </summary>
    [ObservableProperty] private decimal _newOpeningQty;
    [ObservableProperty] private decimal _newOpeningRate;
    /// <summary>One costing method for the item - the company's, or a specific one.
    ///     The picker shows each with what it does, so nobody has to already know the jargon.</summary>
    public IReadOnlyList<CostingChoice> ItemCostingChoices { get; } = new CostingChoice[]
        { new(null, "Company default", "Follow the company's costing method") }
        .Concat(StockCostingMethodInfo.All.Select(m => new CostingChoice(m,
            StockCostingMethodInfo.DisplayName(m), StockCostingMethodInfo.Description(m))))
        .ToList();

    /// <summary>
    /// Left unset until ToggleCreateMode or EditSelectedItem fills it; CostingApiValue treats an
    /// unset choice as the company default.
    /// </summary>
    [ObservableProperty] private CostingChoice _newCostingChoice;
    [ObservableProperty] private decimal                 _newPurchaseRate;
    [ObservableProperty] private decimal                 _newPurchaseRateInclTax;
    /// <summary>
    /// Null means no margin was entered, so a purchase-rate change does not overwrite the sales
    /// rate.
    /// </summary>
    [ObservableProperty] private decimal?                _newMarginPercent;
    [ObservableProperty] private decimal                 _newMarginValue;
    [ObservableProperty] private decimal                 _newSalesRate;
    [ObservableProperty] private decimal                 _newSalesRateInclTax;
    [ObservableProperty] private decimal                 _newMrp;
    [ObservableProperty] private decimal                 _newReorderLevel;
    [ObservableProperty] private string                  _newHsnCode       = string.Empty;
    /// <summary>
    /// 18 is also the value ToggleCreateMode restores for each new item.
    /// </summary>
    [ObservableProperty] private decimal?                _newGstRate       = 18m;
    [ObservableProperty] private decimal?                _newAltConversionFactor;

    // Guards re-entrancy between pricing fields
    private bool _isUpdatingMath;

    /// <summary>
    /// Not guarded here, because RecalculateFormRates checks _isUpdatingMath itself. Passing false
    /// keeps the sales rate and re-derives the margin percent from it.
    /// </summary>
    partial void OnNewGstRateChanged(decimal? value)
    {
        // GST changed - re-work the tax-inclusive rates and the margin off it.
        RecalculateFormRates(fromPurchase: false);
    }
    /// <summary>
    /// The guard skips this hook when another pricing hook sets the purchase rate, so only a direct
    /// edit starts a recalculation.
    /// </summary>
    partial void OnNewPurchaseRateChanged(decimal value)
    {
        if (_isUpdatingMath) return;
        RecalculateFormRates(fromPurchase: true);
    }
    /// <summary>
    /// Works back from the tax-inclusive purchase rate: 118.00 at 18% gives 118 / 1.18 = 100.00.
    /// With zero or no GST, the value is copied as it is.
    /// </summary>
    partial void OnNewPurchaseRateInclTaxChanged(decimal value)
    {
        if (_isUpdatingMath) return;
        var gst = NewGstRate ?? 0m;
        _isUpdatingMath = true;
        NewPurchaseRate = gst > 0
            ? Math.Round(value / (1m + (gst / 100m)), 2, MidpointRounding.AwayFromZero)
            : value;

        // Propagate forward:
        // 1. New Sales = purchase * (1 + margin %)
        if (NewMarginPercent.HasValue && NewMarginPercent.Value > 0)
        {
            // Only a positive margin percent drives the sales rate. For a purchase rate of 100 and
            // a margin of 25%, this gives a sales rate of 125.00 and, at 18% GST, 147.50 including
            // tax.
            NewSalesRate = Math.Round(NewPurchaseRate * (1m + (NewMarginPercent.Value / 100m)), 2, MidpointRounding.AwayFromZero);
            NewSalesRateInclTax = Math.Round(NewSalesRate * (1m + (gst / 100m)), 2, MidpointRounding.AwayFromZero);
        }

        // Always recomputed, and negative when the purchase rate is above the sales rate.
        NewMarginValue = Math.Round(NewSalesRate - NewPurchaseRate, 2, MidpointRounding.AwayFromZero);
        _isUpdatingMath = false;
    }
    /// <summary>
    /// Clearing the margin to null changes nothing, so the sales rate stays. For a purchase rate of
    /// 80 and 12.5%, this gives sales 90.00, 94.50 at 5% GST, and a margin value of 10.00.
    /// </summary>
    partial void OnNewMarginPercentChanged(decimal? value)
    {
        if (_isUpdatingMath || !value.HasValue) return;
        _isUpdatingMath = true;
        NewSalesRate = Math.Round(NewPurchaseRate * (1m + (value.Value / 100m)), 2, MidpointRounding.AwayFromZero);
        var gst = NewGstRate ?? 0m;
        NewSalesRateInclTax = Math.Round(NewSalesRate * (1m + (gst / 100m)), 2, MidpointRounding.AwayFromZero);
        NewMarginValue = Math.Round(NewSalesRate - NewPurchaseRate, 2, MidpointRounding.AwayFromZero);
        _isUpdatingMath = false;
    }
    /// <summary>
    /// The tax-inclusive rate, the margin value and, when the purchase rate is positive, the margin
    /// percent are all derived from the base sales rate. For purchase 200 and sales 250, this gives
    /// a value of 50.00 and 25.00%.
    /// </summary>
    partial void OnNewSalesRateChanged(decimal value)
    {
        if (_isUpdatingMath) return;
        var gst = NewGstRate ?? 0m;
        _isUpdatingMath = true;
        NewSalesRateInclTax = Math.Round(value * (1m + (gst / 100m)), 2, MidpointRounding.AwayFromZero);
        // NewSalesRate already holds the new value here, because the hook runs after the property
        // is stored.
        NewMarginValue = Math.Round(NewSalesRate - NewPurchaseRate, 2, MidpointRounding.AwayFromZero);
        if (NewPurchaseRate > 0)
        {
            // The percent is computed only when the purchase rate is positive, which avoids
            // dividing by zero; otherwise the previous percent stays.
            NewMarginPercent = Math.Round((NewMarginValue / NewPurchaseRate) * 100m, 2, MidpointRounding.AwayFromZero);
        }
        _isUpdatingMath = false;
    }
    /// <summary>
    /// Splits out the tax: 236.00 at 18% gives a base of 200.00. With a purchase rate of 160, the
    /// margin value is 40.00 and the margin is 25.00%. The base rate is set while the flag is on,
    /// so its own hook returns early.
    /// </summary>
    partial void OnNewSalesRateInclTaxChanged(decimal value)
    {
        if (_isUpdatingMath) return;
        var gst = NewGstRate ?? 0m;
        _isUpdatingMath = true;
        NewSalesRate = gst > 0
            ? Math.Round(value / (1m + (gst / 100m)), 2, MidpointRounding.AwayFromZero)
            : value;
        NewMarginValue = Math.Round(NewSalesRate - NewPurchaseRate, 2, MidpointRounding.AwayFromZero);
        if (NewPurchaseRate > 0)
        {
            NewMarginPercent = Math.Round((NewMarginValue / NewPurchaseRate) * 100m, 2, MidpointRounding.AwayFromZero);
        }
        _isUpdatingMath = false;
    }



    public StockItemsViewModel(IElraTroClient client, ISettingsStore settings, MainWindowViewModel mainViewModel)
    {
        // Gives the tracker the IsCreateMode name, the "New" prefix shared by the form's fields,
        // and the four picker names.
        _changes = FormChangeTracker.Watch(this,
            nameof(IsCreateMode), new[] { "New" },
            new[] { nameof(SelectedUnit), nameof(SelectedAlternateUnit), nameof(SelectedItemGroup), nameof(SelectedStockCategory) });
        _client = client;
        _settings = settings;
        _mainViewModel   = mainViewModel;

        // Comes after _settings is assigned, because it reads the store and each change hook it
        // fires writes back to it.
        LoadColumnVisibilitySettings();
    }

    /// <summary>Creates a unit, item group or category typed into one of the form's pickers,
    ///     and selects it.</summary>
    [RelayCommand]
    public async Task CreateFormMaster(object? request)
    {
        // Creates a unit, item group or category from the text typed into one of the pickers, then
        // selects it.
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty) return;

        // The request's Target tells which picker asked. Any other request type or target string
        // falls through and does nothing.
        if (request is SearchCreateRequest create && create.Target is string t)
        {
            switch (t)
            {
                case "unit":
                case "altUnit":
                    // "unit" and "altUnit" share this creation path and differ only in which
                    // picker receives the new unit; a null result leaves both pickers unchanged.
                    var unit = await QuickMasterWindow.CreateUnitAsync(_client, companyId, create.Text, Units);
                    if (unit is null) break;
                    // Added only when no entry with that id is listed yet, so the picker never
                    // shows the unit twice.
                    if (Units.All(u => u.Id != unit.Id)) Units.Add(unit);
                    if (t == "unit") SelectedUnit = unit; else SelectedAlternateUnit = unit;
                    break;

                case "group":
                    var group = await QuickMasterWindow.CreateItemGroupAsync(_client, companyId, create.Text, ItemGroups);
                    if (group is null) break;
                    // Follows the same add-if-missing and select pattern as units, applied to item
                    // groups.
                    if (ItemGroups.All(g => g.Id != group.Id)) ItemGroups.Add(group);
                    SelectedItemGroup = group;
                    break;

                case "category":
                    var category = await QuickMasterWindow.CreateStockCategoryAsync(_client, companyId, create.Text, StockCategories);
                    if (category is null) break;
                    // Follows the same add-if-missing and select pattern, applied to stock
                    // categories.
                    if (StockCategories.All(c => c.Id != category.Id)) StockCategories.Add(category);
                    SelectedStockCategory = category;
                    break;
            }
        }
    }

    private Guid GetCompanyId()
    {
        // The active company may be stored as a Guid or as text. The typed read is tried first,
        // then the text is parsed, and anything unreadable gives Guid.Empty, which every caller
        // treats as "no company" and stops.
        var stored = _settings.Get<Guid?>("ActiveCompanyId", null);
        if (stored.HasValue) return stored.Value;
        var raw = _settings.Get<string?>("ActiveCompanyId", null);
        return Guid.TryParse(raw, out var id) ? id : Guid.Empty;
    }

    [RelayCommand]
    public async Task LoadStockItemsAsync()
    {
        var companyId = GetCompanyId();
        // With no company, the screen is left as it is and no message is shown.
        if (companyId == Guid.Empty) return;

        IsLoading = true;
        StatusMessage = "Loading stock items...";
        try
        {
            var items = await _client.Inventory.GetStockItemsAsync(companyId, null);
            StockItems = new ObservableCollection<StockItemDto>(items);

            // Rows lock their barcode cell by the company's Barcode Generation Setting.
            _listBarcodeRule = await BarcodeFormRule.LoadAsync(_client.HttpClient, companyId);

            // Each row gets a callback for posting status messages and a CheckedChanged hook that
            // refreshes the tick labels.
            _allRows = items.Select(item => new StockItemRowViewModel(item, companyId, _client,
                msg => StatusMessage = msg)
                { CheckedChanged = OnRowChecked }).ToList();
            // Refreshes the tick counts and labels once for the newly built list.
            OnRowChecked();
            foreach (var r in _allRows) WireRow(r);

            // The list is shown before the side data loads. A later failure while loading units or
            // groups leaves the list in place but skips the rest of the load and reports the
            // error.
            ApplySearch();

            // Load Units
            var units = await _client.Inventory.GetUnitsAsync(companyId);
            Units = new ObservableCollection<UnitDto>(units);
            // The first unit and group are preselected for a new item; EditSelectedItem replaces
            // them with the item's own.
            SelectedUnit = Units.FirstOrDefault();

            // Load ItemGroups
            var groups = await _client.Inventory.GetItemGroupsAsync(companyId);
            ItemGroups = new ObservableCollection<StockItemGroupDto>(groups);
            SelectedItemGroup = ItemGroups.FirstOrDefault();

            // The item's own category - optional. If they can't be listed, the rest still loads.
            try
            {
                var cats = await _client.Inventory.GetStockCategoriesAsync(companyId);
                // Only active categories are offered, sorted by name; if the call fails, the list
                // is empty and the load continues.
                StockCategories = new ObservableCollection<StockCategoryDto>(
                    cats.Where(c => c.IsActive).OrderBy(c => c.Name));
            }
            catch { StockCategories = new ObservableCollection<StockCategoryDto>(); }
            // Cleared on every load, so no category is selected until the user picks one or an
            // item is edited.
            SelectedStockCategory = null;

            // Opened fresh, but keep whatever was being typed if this is a refresh mid-entry.
            var keep = NewGstRate;

            // The GST dropdown's list comes from the API, inactive rates included.
            try
            {
                var rates = await _client.Inventory.GetGstRatesAsync(companyId, activeOnly: false);
                // Distinct values in ascending order, which keeps the sorted insert in
                // OfferGstRate correct.
                AvailableGstRates = new ObservableCollection<decimal>(
                    rates.Select(r => r.RatePercent).Distinct().OrderBy(r => r));
                // Passes the same list on to GstRateChoices; the built-in fallback below does not.
                GstRateChoices.Set(AvailableGstRates);
            }
            catch
            {
                // Server list unavailable - fall back to the built-in slabs.
                AvailableGstRates = new ObservableCollection<decimal>(StandardGstRates.All);
            }
            // The rate kept from before the reload is put back in the list if needed and
            // reselected, so it stays a valid choice even if the server's list lacks it.
            OfferGstRate(keep);
            NewGstRate = keep;

            // A rate a duties ledger already carries is offered too.
            try
            {
                // Reads one page of up to 100000 ledgers. Each ledger whose group name contains
                // "Duties", ignoring case, offers its rate, and OfferGstRate skips null and
                // duplicate rates.
                var page = await _client.Ledgers.GetAllAsync(companyId, 1, 100000);
                foreach (var l in page.Items.Where(l =>
                    l.AccountGroupName?.Contains("Duties", StringComparison.OrdinalIgnoreCase) == true))
                    OfferGstRate(l.GstRatePercent);
            }
            catch { /* ledgers unavailable - the picker just can't offer those */ }

            // Repeats ApplySearch's match count when a search is active; otherwise it reports how
            // many items were loaded.
            StatusMessage = !string.IsNullOrWhiteSpace(SearchTerm)
                ? $"{StockItemRows.Count} of {_allRows.Count} stock items match '{SearchTerm.Trim()}'."
                : $"Loaded {_allRows.Count} stock items.";
        }
        catch (Exception ex) { StatusMessage = "Error: " + ex.Message; }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// With fromPurchase true, the purchase rate changed: the margin percent is kept and, when
    /// positive, sets the sales rate. With false, GST changed: the sales rate is kept and the
    /// percent is re-derived. For purchase 100 and sales 120 with GST moving to 12%, this gives
    /// 112.00 and 134.40 including tax, a margin value of 20.00, and 20.00%.
    /// </summary>
    private void RecalculateFormRates(bool fromPurchase)
    {
        // Returns when another pricing hook is already updating, so values set from inside a
        // recalculation do not recurse.
        if (_isUpdatingMath) return;
        _isUpdatingMath = true;
        var gst = NewGstRate ?? 0m;

        // The tax-inclusive purchase rate is always re-derived from the base rate, on both paths.
        NewPurchaseRateInclTax = Math.Round(NewPurchaseRate * (1m + (gst / 100m)), 2, MidpointRounding.AwayFromZero);

        if (fromPurchase)
        {
            if (NewMarginPercent.HasValue)
            {
                if (NewMarginPercent.Value > 0)
                    NewSalesRate = Math.Round(NewPurchaseRate * (1m + (NewMarginPercent.Value / 100m)), 2, MidpointRounding.AwayFromZero);
            }
        }

        NewSalesRateInclTax = Math.Round(NewSalesRate * (1m + (gst / 100m)), 2, MidpointRounding.AwayFromZero);
        NewMarginValue = Math.Round(NewSalesRate - NewPurchaseRate, 2, MidpointRounding.AwayFromZero);

        // The percent is re-derived only on the GST path, and only when the purchase rate is
        // positive.
        if (!fromPurchase && NewPurchaseRate > 0)
        {
            NewMarginPercent = Math.Round((NewMarginValue / NewPurchaseRate) * 100m, 2, MidpointRounding.AwayFromZero);
        }

        _isUpdatingMath = false;
    }

    [RelayCommand]
    public void ValidateHsn()
    {
        // Checks the trimmed code's shape and writes a message; it does not stop a save. For
        // example, "8471" is valid, "84713" gets the note and is marked invalid, and "84A1" is
        // rejected.
        var hsn = NewHsnCode?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(hsn))
        {
            HsnValidationMessage = "Please enter an HSN / SAC code.";
            IsHsnValid = false;
            return;
        }

        // char.IsDigit accepts any Unicode decimal digit, not only 0 to 9.
        if (!hsn.All(char.IsDigit))
        {
            HsnValidationMessage = "HSN/SAC must contain digits only.";
            IsHsnValid = false;
            return;
        }

        var len = hsn.Length;
        // Codes of 2, 4, 6 or 8 digits are accepted; every other length is marked invalid with a
        // note.
        if (len == 4 || len == 6 || len == 8)
        {
            HsnValidationMessage = $"✓ Valid {hsn.Length}-digit GST HSN/SAC format.";
            IsHsnValid = true;
        }
        else if (len == 2)
        {
            HsnValidationMessage = "2-digit chapter code recognized.";
            IsHsnValid = true;
        }
        else
        {
            HsnValidationMessage = "Note: Standard GST HSN codes are 4, 6, or 8 digits.";
            IsHsnValid = false;
        }
    }

    /// <summary>Unsaved while the create/edit form is open and has been typed into.</summary>
    public bool HasUnsavedChanges => IsCreateMode && _changes.IsChanged;

    /// <summary>Drops the create/edit form if it's open and typed into - back to the list.</summary>
    public void DiscardChanges() => CancelEdit();

    /// <summary>Esc leaves the create/edit form and goes back to the item list.</summary>
    public bool HandleKey(Key key, KeyModifiers modifiers, bool inTextInput)
    {
        // Only a plain Esc while the form is open is taken. Any other key, or Esc with a modifier,
        // returns false so the key is left unhandled here.
        if (key != Key.Escape || modifiers != 0 || !IsCreateMode) return false;
        // In spot mode, CancelEdit raises SpotCancelled instead of closing the form.
        CancelEdit();
        return true;
    }

    [RelayCommand]
    public async Task GenerateBarcodeAsync()
    {
        // The company id is read as a stored Guid or as text. An unreadable value gives
        // Guid.Empty, so nothing is generated.
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty) return;

        // An existing barcode is never overwritten; the field has to be cleared first.
        if (!string.IsNullOrWhiteSpace(NewBarcode))
        {
            StatusMessage = "This item already has a barcode - clear it first to generate a new one.";
            return;
        }

        // Only where the company's Barcode Generation Setting allows generating one here.
        if (!CanGenerateBarcode)
        {
            StatusMessage = "New items get their barcode automatically when saved (Barcode Generation Setting).";
            return;
        }

        try
        {
            // The server issues a code and gives it back.
            var issued = await ErpApi.PostAsync<IssuedBarcodeDto>(_client.HttpClient,
                $"api/v1/companies/{companyId}/barcode-generation/generate",
                new
                {
                    stockGroupId    = SelectedItemGroup?.Id,
                    stockCategoryId = SelectedStockCategory?.Id,
                });
            // The code only fills the field; it is kept only if SaveStockItemAsync runs
            // afterwards.
            NewBarcode    = issued.Code;
            StatusMessage = $"Barcode {issued.Code} generated - save the item to keep it.";
        }
        catch (Exception ex)
        {
            // Failures are reported through ErpApi.Friendly, and the barcode field is left as it
            // was.
            StatusMessage = "Could not generate a barcode: " + ErpApi.Friendly(ex);
        }
    }

    // ---- ISpotCreateForm: opened from a scan/estimate that misses ---------------
    public bool IsSpotMode { get; private set; }

    /// <summary>Why a spot form offers no save button - shown on the window
    ///     instead of an empty form (branch guard, or the create form refused to open).</summary>
    public string? SpotRefusal =>
        IsCreateMode ? null
        : !string.IsNullOrWhiteSpace(StatusMessage) ? StatusMessage
        : "This master cannot be created here.";

    /// <summary>
    /// Raised by SaveStockItemAsync in spot mode, in place of closing the form, with the created or
    /// updated item.
    /// </summary>
    public event Action<object>? SpotCreated;     // the saved StockItemDto
    /// <summary>
    /// Raised by CancelEdit whenever spot mode is on.
    /// </summary>
    public event Action? SpotCancelled;

    public async Task BeginSpotAsync(string name, string? barcode = null)
    {
        // Set first, so that any cancel during or after the load raises SpotCancelled.
        IsSpotMode = true;

        await LoadStockItemsAsync();            // side data (units, groups, GST list)
        // If the form was already open, its fields are not reset here; only the name and the
        // barcode below are filled in.
        if (!IsCreateMode) ToggleCreateMode();  // open the create form
        if (!IsCreateMode) return;              // refused (branch guard) - StatusMessage explains why

        // Clears the load message now that the form is open.
        StatusMessage = string.Empty;
        NewName = name?.Trim() ?? string.Empty;
        // The barcode is filled only when one is given. Under the Auto barcode setting, the create
        // command still sends none.
        if (!string.IsNullOrWhiteSpace(barcode)) NewBarcode = barcode.Trim();
    }

    /// <summary>Opens the master EDIT form already pointed at the given item.</summary>
    public async Task BeginSpotAlterAsync(Guid stockItemId)
    {
        // Set before the branch check, so SpotRefusal applies even when the form never opens.
        IsSpotMode = true;

        // A branch that takes its masters from HQ can't alter them here; SpotRefusal
        // shows the reason so the window never opens as a blank form.
        if (BranchMasters.FromHq)
        {
            StatusMessage = BranchMasters.Message;
            return;
        }

        await LoadStockItemsAsync();

        // Searches the rows built by the load just above, by id.
        var item = _allRows.FirstOrDefault(r => r.Id == stockItemId);
        if (item is null)
        {
            StatusMessage = "This item was not found - it may have been deleted on another counter.";
            return;
        }

        // EditSelectedItem() pulls every form field from the row plus the item's full DTO.
        SelectedStockItemRow = item;
        // Also sets IsCreateMode, which opens the edit form.
        EditSelectedItem();
        StatusMessage = string.Empty;
    }

    [RelayCommand]
    public void ToggleCreateMode()
    {
        // A branch that takes its masters from HQ can't open the form; the message explains why.
        if (BranchMasters.FromHq) { StatusMessage = BranchMasters.Message; return; }

        IsCreateMode = !IsCreateMode;
        if (IsCreateMode)
        {
            // Resets every form field to its blank default. The primary unit and the item group
            // are left as they are, so the ones selected at load stay.
            EditingStockItemId = null;
            FormTitle = "Create New Stock Item";
            NewName = string.Empty;
            NewAliases = string.Empty;
            NewPartNumber = string.Empty;
            SelectedAlternateUnit = null;
            NewAltConversionFactor = null;
            NewCostingChoice           = ItemCostingChoices[0];
            NewHsnCode = string.Empty;
            HsnValidationMessage = null;
            IsHsnValid = false;
            NewGstRate = 18m;
            NewPurchaseRate = 0m;
            NewPurchaseRateInclTax = 0m;
            NewMarginPercent = null;
            NewMarginValue = 0m;
            NewSalesRate = 0m;
            NewSalesRateInclTax = 0m;
            NewMrp = 0m;
            NewReorderLevel = 0m;
            NewOpeningQty = 0m;
            NewOpeningRate = 0m;
            NewBarcode = string.Empty;
            SelectedStockCategory = null;
            // Started without awaiting it; the barcode field stays locked with its "Reading" hint
            // until the rule arrives.
            _ = RefreshBarcodeRuleAsync();
        }
    }

    [RelayCommand]
    public void EditSelectedItem()
    {
        // Each assignment below fires the pricing hooks, so later assignments overwrite what
        // earlier ones derived. The tax-inclusive sales rate, set last, re-splits into the base
        // sales rate, margin value and percent whenever it changes.
        if (SelectedStockItemRow == null) return;
        EditingStockItemId      = SelectedStockItemRow.Id;
        NewName          = SelectedStockItemRow.Name;
        NewAliases       = SelectedStockItemRow.AliasesText ?? string.Empty;
        NewPartNumber    = SelectedStockItemRow.PartNumber ?? string.Empty;
        // Units are matched by symbol. With no match, the picker is null, and saving then refuses
        // for lack of a primary unit.
        SelectedUnit     = Units.FirstOrDefault(u => u.Symbol == SelectedStockItemRow.UnitSymbol);
        SelectedAlternateUnit = Units.FirstOrDefault(u => u.Symbol == SelectedStockItemRow.AlternateUnitSymbol);
        NewAltConversionFactor = SelectedStockItemRow.AlternateUnitConversionFactor;
        var editingDto = StockItems.FirstOrDefault(d => d.Id == SelectedStockItemRow.Id);
        // The costing method comes from the DTO, since rows don't carry it; with no match,
        // "Company default" is chosen.
        NewCostingChoice = ItemCostingChoices.FirstOrDefault(c => c.Method == editingDto?.CostingMethod)
                           ?? ItemCostingChoices[0];
        // The item group is matched by name; the category is matched by the id stored in the DTO,
        // so an inactive or unlisted category leaves the picker empty.
        SelectedItemGroup= ItemGroups.FirstOrDefault(g => g.Name  == SelectedStockItemRow.ItemGroupName);
            SelectedStockCategory = StockCategories.FirstOrDefault(
                c => editingDto?.StockCategoryId is { } sid && c.Id == sid);
        NewHsnCode       = SelectedStockItemRow.HsnCode ?? string.Empty;
        // Offer the item's own rate even if it's not in the list, so it isn't lost
        //     when the item is opened to change something else.
        OfferGstRate(SelectedStockItemRow.GstRatePercent);
        NewGstRate       = SelectedStockItemRow.GstRatePercent;
        NewPurchaseRate  = SelectedStockItemRow.PurchaseRate;
        NewPurchaseRateInclTax = SelectedStockItemRow.PurchaseRateInclTax;
        NewMarginPercent = SelectedStockItemRow.MarginPercent;
        NewMarginValue   = SelectedStockItemRow.MarginValue;
        NewSalesRate     = SelectedStockItemRow.SalesRate;
        NewSalesRateInclTax = SelectedStockItemRow.SalesRateInclTax;
        NewMrp           = SelectedStockItemRow.Mrp;
        NewReorderLevel  = SelectedStockItemRow.ReorderLevel;
        NewBarcode        = SelectedStockItemRow.Barcode ?? string.Empty;
        FormTitle        = "Edit Stock Item - " + SelectedStockItemRow.Name;
        IsCreateMode     = true;   // reuse the same form area
        // Re-reads the barcode rule so the field's lock and hint fit editing this item.
        _ = RefreshBarcodeRuleAsync();
    }

    [RelayCommand]
    public void CancelEdit()
    {
        // A spot form is closed by whoever opened it, so only the event is raised.
        if (IsSpotMode) { SpotCancelled?.Invoke(); return; }
        IsCreateMode = false;
        EditingStockItemId  = null;
        FormTitle    = "Create New Stock Item";
    }

    [RelayCommand]
    public async Task SaveStockItemAsync()
    {
        // Checks the branch guard again at save time.
        if (BranchMasters.FromHq) { StatusMessage = BranchMasters.Message; return; }   // defence in depth

        var companyId = GetCompanyId();
        if (companyId == Guid.Empty) return;
        // The name and the primary unit are the only fields checked before sending.
        if (SelectedUnit == null || string.IsNullOrWhiteSpace(NewName))
        {
            StatusMessage = "Item Name and Primary Unit are required.";
            return;
        }

        IsLoading = true;
        try
        {
            // "a, b,,c " gives ["a", "b", "c"]; blank or whitespace-only input sends null.
            var parsedAliases = !string.IsNullOrWhiteSpace(NewAliases)
                ? NewAliases.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
                : null;

            if (EditingStockItemId.HasValue)
            {
                // Base this edit on the item's own DTO, so fields this form doesn't show
                //     are kept as they are.
                var current = StockItems.FirstOrDefault(d => d.Id == EditingStockItemId.Value)
                    ?? throw new InvalidOperationException(
                        "This item is no longer in the list - refresh and try again.");

                // Trimmed text fields become null when blank.
                var updateCmd = StockItemCommands.Update(current, companyId, NewName.Trim(),
                    NewSalesRate, NewPurchaseRate,
                    string.IsNullOrWhiteSpace(NewHsnCode) ? null : NewHsnCode.Trim(),
                    NewGstRate, parsedAliases,
                    string.IsNullOrWhiteSpace(NewPartNumber) ? null : NewPartNumber.Trim(),
                    string.IsNullOrWhiteSpace(NewBarcode) ? null : NewBarcode.Trim(),
                    SelectedAlternateUnit?.Id, NewAltConversionFactor,
                    SelectedItemGroup?.Id,
                    NewMrp,
                    NewReorderLevel,
                    CostingApiValue);

                // The category is sent only when one is picked, or when the item's current
                // category is in the listed active ones. Picking none then clears it, while a
                // current category that isn't listed keeps whatever StockItemCommands.Update set.
                if (SelectedStockCategory is not null
                    || ((current.StockCategoryId is { } cur)
                        && StockCategories.Any(c => c.Id == cur)))
                    updateCmd = updateCmd with { StockCategoryId = SelectedStockCategory?.Id };

                var updated = await _client.Inventory.UpdateStockItemAsync(companyId, EditingStockItemId.Value, updateCmd);

                // The stored DTO is replaced by the server's response, so later edits start from
                // the saved state.
                var idx = StockItems.ToList().FindIndex(d => d.Id == updated.Id);
                if (idx >= 0) StockItems[idx] = updated;

                var rowIdx = _allRows.FindIndex(r => r.Id == updated.Id);
                // A fresh row is built from the response and wired; it takes the old row's place
                // in _allRows, and ApplySearch then rebuilds the shown list from it.
                var updatedRow = new StockItemRowViewModel(updated, companyId, _client,
                    msg => StatusMessage = msg) { CheckedChanged = OnRowChecked };
                WireRow(updatedRow);
                if (rowIdx >= 0) _allRows[rowIdx] = updatedRow;
                ApplySearch();
                SelectedStockItemRow = updatedRow;

                // In spot mode, the caller gets the saved item and the form stays for the caller
                // to close.
                if (IsSpotMode) { SpotCreated?.Invoke(updated); return; }
                CancelEdit();
                StatusMessage = $"Updated stock item '{updated.Name}'.";
            }
            else
            {
                // The opening quantity and rate are sent only here, when creating.
                var createCmd = new CreateStockItemCommand(companyId, NewName.Trim(), SelectedUnit.Id,
                    NewSalesRate, NewPurchaseRate, NewOpeningQty, NewOpeningRate,
                    string.IsNullOrWhiteSpace(NewHsnCode) ? null : NewHsnCode.Trim(),
                    NewGstRate, parsedAliases,
                    string.IsNullOrWhiteSpace(NewPartNumber) ? null : NewPartNumber.Trim(),
                    // On the Auto setting the server assigns the barcode at save time.
                    string.IsNullOrWhiteSpace(NewBarcode) || _barcodeRule.Auto ? null : NewBarcode.Trim(),
                    SelectedAlternateUnit?.Id, NewAltConversionFactor,
                    SelectedItemGroup?.Id,
                    false,
                    null,
                    null,
                    null,
                    SelectedStockCategory?.Id,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    CostingApiValue,
                    null,
                    NewMrp,
                    NewReorderLevel);

                var created = await _client.Inventory.CreateStockItemAsync(companyId, createCmd);
                // The new item goes to the top of the DTOs, all rows and the shown rows directly,
                // without ApplySearch, so it appears even if it doesn't match the current search
                // or favourites filter.
                StockItems.Insert(0, created);
                var row = new StockItemRowViewModel(created, companyId, _client,
                    msg => StatusMessage = msg) { CheckedChanged = OnRowChecked };
                WireRow(row);
                _allRows.Insert(0, row);
                StockItemRows.Insert(0, row);
                SelectedStockItemRow = row;

                // In spot mode, the caller gets the created item in place of the form closing.
                if (IsSpotMode) { SpotCreated?.Invoke(created); return; }
                CancelEdit();
                StatusMessage = $"Created stock item '{created.Name}'.";
            }
        }
        catch (Exception ex) { StatusMessage = "Save failed: " + ex.Message; }
        finally { IsLoading = false; }
    }

    /// <summary>How many rows are ticked.</summary>
    public int CheckedCount => _allRows.Count(r => r.IsChecked);
    /// <summary>
    /// Counts ticks across all rows, including those hidden by the current filter.
    /// </summary>
    public bool HasChecked  => CheckedCount > 0;
    /// <summary>
    /// Uses the current culture's group separators, so 1234 ticks shows as "1,234 ticked" in
    /// English cultures.
    /// </summary>
    public string CheckedText => CheckedCount == 0
        ? "Tick items to delete several at once"
        : $"{CheckedCount:N0} ticked";
    /// <summary>
    /// Stays "Delete Item" for zero or one tick, because one tick or the highlighted row is deleted
    /// singly.
    /// </summary>
    public string DeleteButtonText => CheckedCount <= 1
        ? "Delete Item"
        : $"Delete {CheckedCount:N0} Items";

    /// <summary>
    /// These four are computed from _allRows, so each tick change has to announce them by hand.
    /// </summary>
    private void OnRowChecked()
    {
        OnPropertyChanged(nameof(CheckedCount));
        OnPropertyChanged(nameof(HasChecked));
        OnPropertyChanged(nameof(CheckedText));
        OnPropertyChanged(nameof(DeleteButtonText));
    }

    [RelayCommand]
    private void TickAllShown()
    {
        // Ticks only the rows currently shown.
        foreach (var r in StockItemRows) r.IsChecked = true;
    }

    [RelayCommand]
    private void ClearTicks()
    {
        // Clears ticks on every row, shown or hidden.
        foreach (var r in _allRows) r.IsChecked = false;
    }

    // The confirmation asked before this screen's delete command runs.
    public string? DeleteQuestion(string commandName)
    {
        // Returns null for any command other than delete.
        if (commandName != nameof(DeleteSelectedItemCommand)) return null;
        var ticked = _allRows.Where(r => r.IsChecked).ToList();
        // Several ticks ask for a count. One tick names that row, and with no ticks the
        // highlighted row is named; with neither, it returns null.
        if (ticked.Count > 1) return $"Delete the {ticked.Count:N0} ticked items?";
        var one = ticked.Count == 1 ? ticked[0] : SelectedStockItemRow;
        return one is null ? null : $"Delete the item \"{one.Name}\"?";
    }

    [RelayCommand]
    public async Task DeleteSelectedItemAsync()
    {
        // Checks the branch guard again at delete time.
        if (BranchMasters.FromHq) { StatusMessage = BranchMasters.Message; return; }   // defence in depth
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty) return;

        // Tick style wins over the one-highlighted-row style.
        var ticked = _allRows.Where(r => r.IsChecked).ToList();
        if (ticked.Count > 0)
        {
            IsLoading = true;
            try
            {
                // One request deletes all ticked ids, and the count the server returns is
                // reported.
                var result = await _client.Inventory.DeleteStockItemsAsync(
                    companyId, ticked.Select(r => r.Id).ToList());
                // Each ticked row is removed from both lists, and the selection is cleared if it
                // was among them.
                foreach (var r in ticked) { _allRows.Remove(r); StockItemRows.Remove(r); }
                if (SelectedStockItemRow is not null && ticked.Contains(SelectedStockItemRow))
                    SelectedStockItemRow = null;
                // Refreshes the tick counts and labels, since the ticked rows are gone.
                OnRowChecked();
                StatusMessage = $"{result:N0} stock item(s) deleted.";
            }
            catch (Exception ex) { StatusMessage = "Delete failed: " + ex.Message; }
            finally { IsLoading = false; }
            return;
        }

        // The highlighted row is deleted only when nothing is ticked.
        if (SelectedStockItemRow == null)
        {
            StatusMessage = "Select an item (or tick several) to delete.";
            return;
        }

        IsLoading = true;
        try
        {
            // On failure, the row stays in both lists and only the message changes.
            await _client.Inventory.DeleteStockItemAsync(companyId, SelectedStockItemRow.Id);
            _allRows.Remove(SelectedStockItemRow);
            StockItemRows.Remove(SelectedStockItemRow);
            SelectedStockItemRow = null;
            StatusMessage = "Stock item deleted.";
        }
        catch (Exception ex) { StatusMessage = "Delete failed: " + ex.Message; }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Leaves for the inventory master screen through the main view model, without checking for
    /// unsaved form changes here.
    /// </summary>
    [RelayCommand]
    public void Back() => _mainViewModel.NavigateToInventoryMaster();

    /// <summary>True when <paramref name="text"/> contains <paramref name="word"/>, ignoring case.
    ///     A straight character match, so it works for any name - accented letters,
    ///     other languages, digits.</summary>
    internal static bool ContainsWord(string? text, string word)
        => text is not null && text.Contains(word, StringComparison.OrdinalIgnoreCase);
}
