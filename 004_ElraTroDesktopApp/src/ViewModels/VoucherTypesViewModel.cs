/*
 * Backs the voucher-types screen: it loads a company's voucher types and ledgers, shows them by
 * group tab and search text, and drives one Create / Alter form whose fields react to each other.
 * Changes to the base type, POS/MFG toggles and numbering fields run generated change hooks that
 * recompute the effective category, the default-ledger choices and the preview number. The open
 * methods set fields in a fixed order because each assignment can fire those hooks and overwrite
 * earlier values. Saves, deletes and default changes go through the API client and then patch or
 * reload the local list, counts and filter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Pagination;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Predefined base-type catalog for the voucher-types screen. System defined base types
/// drive the conditional fields on the Create / Alter form (POS/MFG toggles on
/// Sales/Stock Journal, numbering, narration, approval, default ledger).
/// </summary>
public sealed record PredefinedBaseTypeOption
{
    /// <summary>
    /// Key name of the base type; the terminal-preset command takes its first three letters for the
    /// prefix and uses it whole in the generated name.
    /// </summary>
    public string Value { get; init; } = default!;
    /// <summary>
    /// Category stored for this base type; the open methods match on it, and the POS/MFG toggles
    /// turn Sales and StockJournal into their derived categories.
    /// </summary>
    public VoucherCategory Category { get; init; }
    public string Group { get; init; } = default!;
    public string Label { get; init; } = default!;
    public string DefaultPrefix { get; init; } = default!;
    public string Description { get; init; } = default!;

    /// <summary>
    /// Returning the label lets a list control show the option directly as text.
    /// </summary>
    public override string ToString() => Label;
}

public partial class VoucherTypesViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges
{
    /// <summary>
    /// API client used for every read and write on this screen.
    /// </summary>
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    /// <summary>
    /// Main window view model, used only to navigate away to the new-voucher or account-master
    /// screens.
    /// </summary>
    private readonly MainWindowViewModel _mainViewModel;

    /// <summary>
    /// Full list for the active company; the filtered list, the tab counts and the save/delete
    /// patches are all built from it.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<VoucherTypeDto> _voucherTypes = new();

    /// <summary>
    /// Rebuilt as a new collection on every filter pass rather than changed in place.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<VoucherTypeDto> _filteredVoucherTypes = new();

    /// <summary>
    /// Ledgers offered as the default ledger for the current effective category; rebuilt whenever
    /// that category is recomputed.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<LedgerDto> _defaultLedgerChoices = new();

    [ObservableProperty]
    private VoucherTypeDto? _selectedVoucherType;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// Must hold "All" or one of the exact group strings from GetCategoryGroup, because the filter
    /// compares it to them with ordinal equality.
    /// </summary>
    [ObservableProperty]
    private string _selectedTab = "All";

    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Count of all loaded types; every category maps to exactly one group, so this equals the sum
    /// of the three group counts.
    /// </summary>
    [ObservableProperty]
    private int _countAll;

    [ObservableProperty]
    private int _countAccounting;

    [ObservableProperty]
    private int _countInventory;

    [ObservableProperty]
    private int _countOrders;

    /// <summary>
    /// Drives form visibility; HasUnsavedChanges also checks it, and the change tracker is given
    /// this property's name.
    /// </summary>
    [ObservableProperty]
    private bool _isFormOpen;

    /// <summary>
    /// Edit mode hides the POS, MFG and terminal-preset controls and, for system types, locks the
    /// name, so those computed properties are notified when it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditName), nameof(ShowPosToggle), nameof(ShowMfgToggle), nameof(ShowTerminalPresets))]
    private bool _isEditMode;

    [ObservableProperty]
    private string _formTitle = "Create Voucher Type";

    [ObservableProperty]
    private Guid? _editingId;

    /// <summary>
    /// Only matters together with edit mode: it locks the name field and makes the update request
    /// send a null name.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditName))]
    private bool _isSystemDefined;

    [ObservableProperty]
    private string _formName = string.Empty;

    /// <summary>
    /// Starts at the first catalog entry, Sales, which is also the fallback in the open methods.
    /// </summary>
    [ObservableProperty]
    private PredefinedBaseTypeOption _selectedBaseType = PredefinedBaseTypes[0];

    [ObservableProperty]
    private bool _useForPos;

    [ObservableProperty]
    private bool _useForMfg;

    /// <summary>
    /// Category actually sent on create: the base category, or PosInvoice / ManufacturingJournal
    /// when a toggle applies. For example, Sales with UseForPos on gives PosInvoice.
    /// </summary>
    [ObservableProperty]
    private VoucherCategory _effectiveCategory = VoucherCategory.Sales;

    [ObservableProperty]
    private VoucherNumberingMethod _numberingMethod = VoucherNumberingMethod.Automatic;

    [ObservableProperty]
    private string _prefix = "INV/";

    [ObservableProperty]
    private string _suffix = string.Empty;

    [ObservableProperty]
    private int _startingNumber = 1;

    [ObservableProperty]
    private int _numberWidth = 4;

    [ObservableProperty]
    private bool _fillWithZero = true;

    [ObservableProperty]
    private bool _resetNumberingEachFY = true;

    /// <summary>
    /// Initial text matches the default prefix, start 1, width 4 and zero fill.
    /// </summary>
    [ObservableProperty]
    private string _previewNumber = "INV/0001";

    [ObservableProperty]
    private bool _isNarrationMandatory;

    [ObservableProperty]
    private bool _isApprovalRequired;

    [ObservableProperty]
    private bool _isDefault;

    [ObservableProperty]
    private LedgerDto? _selectedDefaultLedger;

    [ObservableProperty]
    private string _abbreviation = string.Empty;

    [ObservableProperty]
    private string _printTitle = string.Empty;

    [ObservableProperty]
    private string _declaration = string.Empty;

    [ObservableProperty]
    private string _jurisdiction = string.Empty;

    /// <summary>
    /// Tracks edits to the open form; HasUnsavedChanges reads it only while the form is open.
    /// </summary>
    private readonly FormChangeTracker _changes;

    public VoucherTypesViewModel(IElraTroClient client, ISettingsStore settings, MainWindowViewModel mainViewModel)
    {
        // The tracker is created before the dependencies are stored, and it is given the form-open
        // property name and a "Form" tag.
        _changes = FormChangeTracker.Watch(this, nameof(IsFormOpen), new[] { "Form" });
        _client = client;
        _settings = settings;
        _mainViewModel = mainViewModel;
    }

    /// <summary>
    /// Catalog shown in the base-type picker. There is no entry for PosInvoice or
    /// ManufacturingJournal; those come from the POS and MFG toggles on Sales and Stock Journal.
    /// The open methods map those categories back to their Sales and StockJournal entries.
    /// </summary>
    public static readonly IReadOnlyList<PredefinedBaseTypeOption> PredefinedBaseTypes = new List<PredefinedBaseTypeOption>
    {
        // ---- Accounting ----
        new() { Value = "Sales", Category = VoucherCategory.Sales, Group = "Accounting", Label = "Sales (Item / Tax Invoices & POS Counters)", DefaultPrefix = "INV/", Description = "Tax invoices for goods & services with optional POS retail counter mode" },
        new() { Value = "Purchase", Category = VoucherCategory.Purchase, Group = "Accounting", Label = "Purchase (Supplier Invoices)", DefaultPrefix = "PUR/", Description = "Inward purchase invoices from suppliers/vendors" },
        new() { Value = "Payment", Category = VoucherCategory.Payment, Group = "Accounting", Label = "Payment (Bank / Cash Outflows)", DefaultPrefix = "PAY/", Description = "Direct, vendor, and expense disbursements" },
        new() { Value = "Receipt", Category = VoucherCategory.Receipt, Group = "Accounting", Label = "Receipt (Bank / Cash Inflows)", DefaultPrefix = "RCP/", Description = "Customer collections and incoming funds" },
        new() { Value = "Contra", Category = VoucherCategory.Contra, Group = "Accounting", Label = "Contra (Cash / Bank Transfers)", DefaultPrefix = "CNT/", Description = "Internal cash and bank deposit/withdrawal transfers" },
        new() { Value = "Journal", Category = VoucherCategory.Journal, Group = "Accounting", Label = "Journal (General Adjustments)", DefaultPrefix = "JRN/", Description = "Non-cash adjustments, provisions, and year-end entries" },
        new() { Value = "DebitNote", Category = VoucherCategory.DebitNote, Group = "Accounting", Label = "Debit Note (Purchase Returns)", DefaultPrefix = "DN/", Description = "Goods returned outward to suppliers" },
        new() { Value = "CreditNote", Category = VoucherCategory.CreditNote, Group = "Accounting", Label = "Credit Note (Sales Returns)", DefaultPrefix = "CN/", Description = "Goods returned inward from customers" },
        new() { Value = "ReversingJournal", Category = VoucherCategory.ReversingJournal, Group = "Accounting", Label = "Reversing Journal (Auto-Reversing Provisional Entry)", DefaultPrefix = "RJ/", Description = "Provisional adjustment with an Applicable Date - excluded from standard financial reports" },
        new() { Value = "Memorandum", Category = VoucherCategory.Memorandum, Group = "Accounting", Label = "Memorandum (Non-Accounting Reminder Entry)", DefaultPrefix = "MEMO/", Description = "Never affects any balance until regularized into a real voucher" },

        // ---- Inventory & Manufacturing ----
        new() { Value = "StockJournal", Category = VoucherCategory.StockJournal, Group = "Inventory & Manufacturing", Label = "Stock Journal (Transfers & Manufacturing)", DefaultPrefix = "STK/", Description = "Inter-godown stock movements or BOM manufacturing production" },
        new() { Value = "PhysicalStock", Category = VoucherCategory.PhysicalStock, Group = "Inventory & Manufacturing", Label = "Physical Stock (Inventory Count Verification)", DefaultPrefix = "PHY/", Description = "Physical stock audit adjustments" },
        new() { Value = "MaterialIn", Category = VoucherCategory.MaterialIn, Group = "Inventory & Manufacturing", Label = "Material In (Job Costing Receipt)", DefaultPrefix = "MATIN/", Description = "Stock received at a job/production site - inventory only" },
        new() { Value = "MaterialOut", Category = VoucherCategory.MaterialOut, Group = "Inventory & Manufacturing", Label = "Material Out (Job Costing Issue)", DefaultPrefix = "MATOUT/", Description = "Stock issued to a job/production site - inventory only" },

        // ---- Orders & Challans ----
        new() { Value = "SalesOrder", Category = VoucherCategory.SalesOrder, Group = "Orders & Challans", Label = "Sales Order (Customer Orders)", DefaultPrefix = "SO/", Description = "Customer purchase orders / bookings" },
        new() { Value = "PurchaseOrder", Category = VoucherCategory.PurchaseOrder, Group = "Orders & Challans", Label = "Purchase Order (Vendor Orders)", DefaultPrefix = "PO/", Description = "Orders placed with vendors" },
        new() { Value = "DeliveryNote", Category = VoucherCategory.DeliveryNote, Group = "Orders & Challans", Label = "Delivery Note (Outward Challan)", DefaultPrefix = "DC/", Description = "Dispatch delivery challans to customers" },
        new() { Value = "ReceiptNote", Category = VoucherCategory.ReceiptNote, Group = "Orders & Challans", Label = "Receipt Note (Inward GRN)", DefaultPrefix = "GRN/", Description = "Goods receipt notes from suppliers" },
        new() { Value = "Quotation", Category = VoucherCategory.Quotation, Group = "Orders & Challans", Label = "Quotation / Proforma Estimate", DefaultPrefix = "QTN/", Description = "Sales quotations and estimates" },
        new() { Value = "RejectionIn", Category = VoucherCategory.RejectionIn, Group = "Orders & Challans", Label = "Rejection In (Goods Returned Inward)", DefaultPrefix = "REJ-IN/", Description = "Items rejected before invoice" },
        new() { Value = "RejectionOut", Category = VoucherCategory.RejectionOut, Group = "Orders & Challans", Label = "Rejection Out (Goods Returned Outward)", DefaultPrefix = "REJ-OUT/", Description = "Items rejected before bill" }
    };

    public IReadOnlyList<PredefinedBaseTypeOption> AvailableBaseTypes => PredefinedBaseTypes;

    /// <summary>
    /// Name is editable when creating, or when editing a user-defined type. Editing a
    /// system-defined type gives false.
    /// </summary>
    public bool CanEditName => !IsEditMode || !IsSystemDefined;

    /// <summary>
    /// POS toggle is offered only while creating a Sales-based type; MFG is the same for Stock
    /// Journal.
    /// </summary>
    public bool ShowPosToggle => !IsEditMode && SelectedBaseType?.Category == VoucherCategory.Sales;

    public bool ShowMfgToggle => !IsEditMode && SelectedBaseType?.Category == VoucherCategory.StockJournal;

    /// <summary>
    /// Presets are offered while creating a Sales or Purchase type, or whenever the POS toggle is
    /// on.
    /// </summary>
    public bool ShowTerminalPresets => !IsEditMode && (UseForPos || SelectedBaseType?.Category == VoucherCategory.Sales || SelectedBaseType?.Category == VoucherCategory.Purchase);

    /// <summary>
    /// Guid.Empty means no active company; every server call checks for it before going on.
    /// </summary>
    private Guid GetCompanyId()
    {
        return _settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty;
    }

    [RelayCommand]
    public async Task LoadVoucherTypesAsync()
    {
        var companyId = GetCompanyId();
        // With no active company the load stops silently and leaves the current list and messages
        // unchanged.
        if (companyId == Guid.Empty)
        {
            return;
        }

        IsLoading = true;
        StatusMessage = "Loading voucher types master...";
        ErrorMessage = null;

        try
        {
            // Both requests are started before either is awaited, so they run at the same time.
            var listTask = _client.VoucherTypes.GetAllAsync(companyId);
            // One very large page is asked for so the whole ledger list arrives in a single call
            // for local filtering.
            var ledgersTask = _client.Ledgers.GetAllAsync(companyId, page: 1, pageSize: 100000);

            // If either request fails, WhenAll throws and the catch below reports it; neither
            // collection is replaced.
            await Task.WhenAll(listTask, ledgersTask);

            var vouchers = await listTask;
            VoucherTypes = new ObservableCollection<VoucherTypeDto>(vouchers);

            var ledgers = await ledgersTask;
            // A null page gives an empty ledger list, so the later filtering never sees null.
            _allLedgers = ledgers.Items?.ToList() ?? new List<LedgerDto>();

            // Counts and filter must run after the list is replaced, since both read it.
            UpdateCounts();
            ApplyFilter();
            StatusMessage = $"Loaded {VoucherTypes.Count} voucher types.";
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Error loading voucher types: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Maps a category to its tab group. Any category not named, including ones added later, falls
    /// into "Orders &amp; Challans". PosInvoice and ManufacturingJournal are placed with their base
    /// groups.
    /// </summary>
    public static string GetCategoryGroup(VoucherCategory cat) => cat switch
    {
        VoucherCategory.Contra or VoucherCategory.Payment or VoucherCategory.Receipt or
        VoucherCategory.Journal or VoucherCategory.Sales or VoucherCategory.Purchase or
        VoucherCategory.CreditNote or VoucherCategory.DebitNote or VoucherCategory.PosInvoice or
        VoucherCategory.ReversingJournal or VoucherCategory.Memorandum => "Accounting",

        VoucherCategory.StockJournal or VoucherCategory.ManufacturingJournal or VoucherCategory.PhysicalStock or
        VoucherCategory.MaterialIn or VoucherCategory.MaterialOut => "Inventory & Manufacturing",

        _ => "Orders & Challans"
    };

    /// <summary>
    /// Standard numbering prefix per category, used by the standard-defaults command and when an
    /// edited type has no stored prefix. Any other category gets the first three letters of its
    /// enum name, upper-cased, plus "/"; a name shorter than three letters is used whole.
    /// </summary>
    public static string GetStandardCategoryPrefix(VoucherCategory cat) => cat switch
    {
        VoucherCategory.Sales => "INV/",
        VoucherCategory.Purchase => "PUR/",
        VoucherCategory.Payment => "PAY/",
        VoucherCategory.Receipt => "RCP/",
        VoucherCategory.Contra => "CNT/",
        VoucherCategory.Journal => "JRN/",
        VoucherCategory.DebitNote => "DN/",
        VoucherCategory.CreditNote => "CN/",
        VoucherCategory.ReversingJournal => "RJ/",
        VoucherCategory.Memorandum => "MEMO/",
        VoucherCategory.PosInvoice => "POS/",
        VoucherCategory.SalesOrder => "SO/",
        VoucherCategory.PurchaseOrder => "PO/",
        VoucherCategory.DeliveryNote => "DC/",
        VoucherCategory.ReceiptNote => "GRN/",
        VoucherCategory.Quotation => "QTN/",
        VoucherCategory.RejectionIn => "REJ-IN/",
        VoucherCategory.RejectionOut => "REJ-OUT/",
        VoucherCategory.StockJournal => "STK/",
        VoucherCategory.ManufacturingJournal => "MFG/",
        VoucherCategory.PhysicalStock => "PHY/",
        VoucherCategory.MaterialIn => "MATIN/",
        VoucherCategory.MaterialOut => "MATOUT/",
        _ => cat.ToString().Substring(0, Math.Min(3, cat.ToString().Length)).ToUpperInvariant() + "/"
    };

    /// <summary>
    /// Each group count runs its own pass over the list; each pass calls GetCategoryGroup once per
    /// item.
    /// </summary>
    private void UpdateCounts()
    {
        CountAll = VoucherTypes.Count;
        CountAccounting = VoucherTypes.Count(v => GetCategoryGroup(v.Category) == "Accounting");
        CountInventory = VoucherTypes.Count(v => GetCategoryGroup(v.Category) == "Inventory & Manufacturing");
        CountOrders = VoucherTypes.Count(v => GetCategoryGroup(v.Category) == "Orders & Challans");
    }

    [RelayCommand]
    public void SelectTab(string tab)
    {
        SelectedTab = tab;
    }

    /// <summary>
    /// Tab and search changes both rebuild the filtered list right away.
    /// </summary>
    partial void OnSelectedTabChanged(string value) => ApplyFilter();

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    /// <summary>
    /// Narrows the full list by tab group first, then by search text, and publishes the result as a
    /// new collection.
    /// </summary>
    private void ApplyFilter()
    {
        // The search text is trimmed; text made only of spaces is treated as empty and matches
        // everything.
        var query = SearchText?.Trim() ?? string.Empty;
        IEnumerable<VoucherTypeDto> filtered = VoucherTypes;

        // "All" skips the group test; any other tab value must equal a group name exactly or
        // nothing matches.
        if (SelectedTab != "All")
        {
            filtered = filtered.Where(v => GetCategoryGroup(v.Category) == SelectedTab);
        }

        // Case-insensitive substring match on the name, the category enum name, the prefix or the
        // previewed next number. Blank prefixes and previews are skipped, not matched. For example
        // "inv" matches a Sales type whose prefix is "INV/".
        if (!string.IsNullOrEmpty(query))
        {
            filtered = filtered.Where(v => 
                v.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                v.Category.ToString().Contains(query, StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrEmpty(v.Prefix) && v.Prefix.Contains(query, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(v.PreviewNextNumber) && v.PreviewNextNumber.Contains(query, StringComparison.OrdinalIgnoreCase)));
        }

        // Assigning a new collection raises one property change instead of many item events.
        FilteredVoucherTypes = new ObservableCollection<VoucherTypeDto>(filtered);
    }

    /// <summary>
    /// Runs only when the picked option differs from the current one. It refreshes the toggle
    /// visibility and turns off a toggle that no longer applies. Turning a toggle off runs that
    /// toggle's own hook.
    /// </summary>
    partial void OnSelectedBaseTypeChanged(PredefinedBaseTypeOption value)
    {
        OnPropertyChanged(nameof(ShowPosToggle));
        OnPropertyChanged(nameof(ShowMfgToggle));
        OnPropertyChanged(nameof(ShowTerminalPresets));

        // Leaving Sales clears POS; its hook then leaves the prefix alone because the base type is
        // no longer Sales.
        if (value.Category != VoucherCategory.Sales)
        {
            UseForPos = false;
        }

        if (value.Category != VoucherCategory.StockJournal)
        {
            UseForMfg = false;
        }

        // Called last so the effective category sees the cleared toggles.
        RecomputeEffectiveCategory();
    }

    /// <summary>
    /// Runs only on a real change. Turning POS on renames an empty or "Sales" form to "POS Counter
    /// 1" and switches the prefix to "POS/". Turning it off on a Sales base puts back "INV/".
    /// </summary>
    partial void OnUseForPosChanged(bool value)
    {
        if (value)
        {
            // A name the user typed is kept; only an empty name or the base name is replaced.
            if (string.IsNullOrWhiteSpace(FormName) || FormName == "Sales")
            {
                FormName = "POS Counter 1";
            }
            Prefix = "POS/";
        }
        else
        {
            // On any other base type the prefix is left as it is.
            if (SelectedBaseType?.Category == VoucherCategory.Sales)
            {
                Prefix = "INV/";
            }
        }
        RecomputeEffectiveCategory();
    }

    /// <summary>
    /// Same pattern as the POS hook for Stock Journal: MFG on renames an empty or "Stock Journal"
    /// form to "Manufacturing Journal" and sets "MFG/". Off on a Stock Journal base puts back
    /// "STK/".
    /// </summary>
    partial void OnUseForMfgChanged(bool value)
    {
        if (value)
        {
            if (string.IsNullOrWhiteSpace(FormName) || FormName == "Stock Journal")
            {
                FormName = "Manufacturing Journal";
            }
            Prefix = "MFG/";
        }
        else
        {
            if (SelectedBaseType?.Category == VoucherCategory.StockJournal)
            {
                Prefix = "STK/";
            }
        }
        RecomputeEffectiveCategory();
    }

    /// <summary>
    /// Derives the effective category from the base type and the toggles, then rebuilds the ledger
    /// choices and the preview, which both depend on it.
    /// </summary>
    private void RecomputeEffectiveCategory()
    {
        if (SelectedBaseType == null) return;

        // A toggle only counts on its own base type, so a stale UseForPos under Purchase still
        // gives Purchase.
        if (SelectedBaseType.Category == VoucherCategory.Sales && UseForPos)
        {
            EffectiveCategory = VoucherCategory.PosInvoice;
        }
        else if (SelectedBaseType.Category == VoucherCategory.StockJournal && UseForMfg)
        {
            EffectiveCategory = VoucherCategory.ManufacturingJournal;
        }
        else
        {
            EffectiveCategory = SelectedBaseType.Category;
        }

        RefreshDefaultLedgerChoices();
        UpdatePreviewNumber();
    }

    /// <summary>
    /// Every numbering field that shows up in the preview recomputes it when it changes; the
    /// reset-each-year flag does not, since it does not change the text.
    /// </summary>
    partial void OnNumberingMethodChanged(VoucherNumberingMethod value) => UpdatePreviewNumber();
    partial void OnPrefixChanged(string value) => UpdatePreviewNumber();
    partial void OnSuffixChanged(string value) => UpdatePreviewNumber();
    partial void OnStartingNumberChanged(int value) => UpdatePreviewNumber();
    partial void OnNumberWidthChanged(int value) => UpdatePreviewNumber();
    partial void OnFillWithZeroChanged(bool value) => UpdatePreviewNumber();

    /// <summary>
    /// Builds the first number this setup would produce. For example, prefix "INV/", start 7, width
    /// 4 and zero fill give "INV/0007".
    /// </summary>
    private void UpdatePreviewNumber()
    {
        if (NumberingMethod == VoucherNumberingMethod.Manual)
        {
            PreviewNumber = "(Manual Entry at Voucher Creation)";
            return;
        }

        // A start below 1 is shown as 1, so 0 or -5 previews as number 1.
        var next = StartingNumber < 1 ? 1 : StartingNumber;
        // PadLeft never truncates. With width 4, start 12345 stays "12345"; with zero fill off or
        // width 0 no padding is added.
        var numStr = FillWithZero && NumberWidth > 0 ? next.ToString().PadLeft(NumberWidth, '0') : next.ToString();
        PreviewNumber = (Prefix ?? string.Empty) + numStr + (Suffix ?? string.Empty);
    }

    /// <summary>
    /// Every ledger from the last load; the filtered choices and the edit-mode ledger lookup read
    /// from it.
    /// </summary>
    private List<LedgerDto> _allLedgers = new List<LedgerDto>();

    /// <summary>
    /// Filters ledgers by a case-insensitive substring of their account group name: "Purchase" for
    /// purchase and debit notes, "Sales" for sales, credit notes and POS, and "Cash" or "Bank" for
    /// payment, receipt and contra. Every other category gets all ledgers.
    /// </summary>
    private void RefreshDefaultLedgerChoices()
    {
        var cat = EffectiveCategory;
        IEnumerable<LedgerDto> ledgers = _allLedgers;
        if (cat is VoucherCategory.Purchase or VoucherCategory.DebitNote)
        {
            ledgers = _allLedgers.Where(l => (l.AccountGroupName ?? string.Empty).Contains("Purchase", StringComparison.OrdinalIgnoreCase));
        }
        else if (cat is VoucherCategory.Sales or VoucherCategory.CreditNote or VoucherCategory.PosInvoice)
        {
            ledgers = _allLedgers.Where(l => (l.AccountGroupName ?? string.Empty).Contains("Sales", StringComparison.OrdinalIgnoreCase));
        }
        else if (cat is VoucherCategory.Payment or VoucherCategory.Receipt or VoucherCategory.Contra)
        {
            ledgers = _allLedgers.Where(l =>
                (l.AccountGroupName ?? string.Empty).Contains("Cash", StringComparison.OrdinalIgnoreCase) ||
                (l.AccountGroupName ?? string.Empty).Contains("Bank", StringComparison.OrdinalIgnoreCase));
        }

        // If the filter finds nothing, for example because no group name contains "Sales", the
        // full list is offered instead of an empty one.
        var list = ledgers.ToList();
        if (list.Count == 0)
        {
            list = _allLedgers.ToList();
        }
        DefaultLedgerChoices = new ObservableCollection<LedgerDto>(list);

        // A chosen ledger that is no longer among the choices is cleared, matched by Id.
        if (SelectedDefaultLedger is not null && !DefaultLedgerChoices.Any(l => l.Id == SelectedDefaultLedger.Id))
        {
            SelectedDefaultLedger = null;
        }
    }

    /// <summary>
    /// Resets the form for a new type. With no category it starts as Sales. PosInvoice and
    /// ManufacturingJournal open on their base entry with the matching toggle on.
    /// </summary>
    [RelayCommand]
    public void OpenCreate(VoucherCategory? initialCategory = null)
    {
        // Print fields, mode and name are reset first, so the toggle hooks below see an empty
        // name.
        Abbreviation = PrintTitle = Declaration = Jurisdiction = string.Empty;
        IsEditMode = false;
        EditingId = null;
        IsSystemDefined = false;
        FormTitle = "Create Voucher Type";
        FormName = string.Empty;

        var targetCat = initialCategory ?? VoucherCategory.Sales;
        // Categories with their own catalog entry use it; the two derived ones fall back to their
        // base, and anything else to the first entry.
        var baseType = PredefinedBaseTypes.FirstOrDefault(b => b.Category == targetCat) ?? (targetCat switch
        {
            VoucherCategory.PosInvoice => PredefinedBaseTypes.First(b => b.Category == VoucherCategory.Sales),
            VoucherCategory.ManufacturingJournal => PredefinedBaseTypes.First(b => b.Category == VoucherCategory.StockJournal),
            _ => PredefinedBaseTypes[0]
        });

        // Setting the base type first lets its hook clear toggles before they are set below.
        SelectedBaseType = baseType;
        // Turning POS on here runs its hook, which names the form "POS Counter 1" because the name
        // was just emptied.
        UseForPos = targetCat == VoucherCategory.PosInvoice;
        UseForMfg = targetCat == VoucherCategory.ManufacturingJournal;

        NumberingMethod = VoucherNumberingMethod.Automatic;
        // Set after the toggles so this prefix wins over the "POS/", "INV/", "MFG/" or "STK/"
        // their hooks may have written.
        Prefix = targetCat == VoucherCategory.PosInvoice ? "POS/" : (targetCat == VoucherCategory.ManufacturingJournal ? "MFG/" : baseType.DefaultPrefix);
        Suffix = string.Empty;
        StartingNumber = 1;
        NumberWidth = 4;
        FillWithZero = true;
        ResetNumberingEachFY = true;

        IsNarrationMandatory = false;
        IsApprovalRequired = false;
        IsDefault = false;
        SelectedDefaultLedger = null;

        // Called explicitly because the hooks above do not fire when a value is unchanged. For
        // example, reopening on Sales keeps the same record, so its base-type hook never runs.
        RecomputeEffectiveCategory();
        // Opened last so the form appears only after all fields are consistent.
        IsFormOpen = true;
        ErrorMessage = null;
    }

    [RelayCommand]
    public void OpenCreatePos()
    {
        OpenCreate(VoucherCategory.PosInvoice);
    }

    /// <summary>
    /// Loads a type into the form for altering; with no argument it uses the selected row, and with
    /// neither it does nothing.
    /// </summary>
    [RelayCommand]
    public void OpenEdit(VoucherTypeDto? vt)
    {
        // Edit mode is set before the base type so the POS, MFG and preset controls stay hidden
        // throughout.
        vt ??= SelectedVoucherType;
        if (vt is null) return;

        IsEditMode = true;
        EditingId = vt.Id;
        IsSystemDefined = vt.IsSystemDefined;
        FormTitle = $"Alter Voucher Type: {vt.Name}";
        // The name is set before the toggles. A stored POS type named "Sales" would be renamed by
        // the POS hook, but any other stored name is kept.
        FormName = vt.Name;

        // Derived categories map to their base entry so the picker shows Sales or Stock Journal
        // for POS or manufacturing types.
        var mappedType = PredefinedBaseTypes.FirstOrDefault(b => b.Category == vt.Category) ?? (vt.Category switch
        {
            VoucherCategory.PosInvoice => PredefinedBaseTypes.First(b => b.Category == VoucherCategory.Sales),
            VoucherCategory.ManufacturingJournal => PredefinedBaseTypes.First(b => b.Category == VoucherCategory.StockJournal),
            _ => PredefinedBaseTypes[0]
        });

        SelectedBaseType = mappedType;
        // These toggle hooks may rewrite the prefix and recompute the category; both are
        // overwritten just below from the stored record.
        UseForPos = vt.Category == VoucherCategory.PosInvoice;
        UseForMfg = vt.Category == VoucherCategory.ManufacturingJournal;
        // Set straight from the record after the hooks, so the stored category wins over the
        // recomputed one.
        EffectiveCategory = vt.Category;

        NumberingMethod = vt.NumberingMethod;
        // A missing stored prefix falls back to the standard one for the stored category, such as
        // "POS/" for PosInvoice.
        Prefix = vt.Prefix ?? GetStandardCategoryPrefix(vt.Category);
        Suffix = vt.Suffix ?? string.Empty;
        // A stored start below 1 is shown as 1, matching the preview rule.
        StartingNumber = vt.StartingNumber < 1 ? 1 : vt.StartingNumber;
        NumberWidth = vt.NumberWidth;
        FillWithZero = vt.FillWithZero;
        ResetNumberingEachFY = vt.ResetNumberingEachFinancialYear;

        IsNarrationMandatory = vt.IsNarrationMandatory;
        IsApprovalRequired = vt.IsApprovalRequired;
        IsDefault = vt.IsDefault;

        Abbreviation = vt.Abbreviation ?? string.Empty;
        PrintTitle = vt.PrintTitle ?? string.Empty;
        Declaration = vt.Declaration ?? string.Empty;
        Jurisdiction = vt.Jurisdiction ?? string.Empty;

        // Rebuilds choices for the stored category before the stored ledger is looked up, so a
        // clear by the rebuild cannot undo that lookup.
        RefreshDefaultLedgerChoices();
        // Looked up in the full ledger list, not the filtered choices; an Id not found leaves no
        // ledger selected.
        SelectedDefaultLedger = vt.DefaultLedgerId.HasValue
            ? _allLedgers.FirstOrDefault(l => l.Id == vt.DefaultLedgerId.Value)
            : null;

        // Run again because the numbering hooks fire only on changed values and may have skipped
        // the final state.
        UpdatePreviewNumber();
        IsFormOpen = true;
        ErrorMessage = null;
    }

    [RelayCommand]
    public void CloseForm()
    {
        IsFormOpen = false;
        ErrorMessage = null;
    }

    /// <summary>
    /// Resets numbering to automatic with the standard prefix for the current effective category
    /// and width 4 from number 1, keeping name and other settings.
    /// </summary>
    [RelayCommand]
    public void ApplyStandardDefaults()
    {
        NumberingMethod = VoucherNumberingMethod.Automatic;
        // Uses the effective category, so a POS-enabled Sales form gets "POS/".
        Prefix = GetStandardCategoryPrefix(EffectiveCategory);
        Suffix = string.Empty;
        StartingNumber = 1;
        NumberWidth = 4;
        FillWithZero = true;
        ResetNumberingEachFY = true;
        UpdatePreviewNumber();
    }

    /// <summary>
    /// Applies a terminal tag to the prefix and name. For example, tag " a1 " becomes "A1". In POS
    /// mode the prefix becomes "POS-A1/". Otherwise, with the Purchase base, the prefix is
    /// "PUR-A1/" and the name "Purchase - A1".
    /// </summary>
    [RelayCommand]
    public void ApplyTerminalPreset(string tag)
    {
        if (string.IsNullOrWhiteSpace(tag)) return;
        // Blank tags are ignored; others are trimmed and upper-cased before use.
        tag = tag.Trim().ToUpperInvariant();

        // POS mode keeps a custom name unless it is blank or still starts with "POS Counter".
        if (UseForPos || EffectiveCategory == VoucherCategory.PosInvoice)
        {
            Prefix = $"POS-{tag}/";
            if (string.IsNullOrWhiteSpace(FormName) || FormName.StartsWith("POS Counter", StringComparison.OrdinalIgnoreCase))
            {
                FormName = $"POS Counter - {tag}";
            }
        }
        else
        {
            // Takes the first three letters of the base key, or "INV" when no base type is
            // selected.
            var abbr = SelectedBaseType?.Value.Substring(0, Math.Min(3, SelectedBaseType.Value.Length)).ToUpperInvariant() ?? "INV";
            Prefix = $"{abbr}-{tag}/";
            // Outside POS mode the name is always replaced, including one the user typed.
            FormName = $"{SelectedBaseType?.Value} - {tag}";
        }

        UpdatePreviewNumber();
    }

    /// <summary>
    /// Validates, then sends an update in edit mode with a stored Id, otherwise a create. On
    /// success it patches the local list, refreshes counts and filter and closes the form. On
    /// failure the form stays open with the error.
    /// </summary>
    [RelayCommand]
    public async Task SaveFormAsync()
    {
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty)
        {
            ErrorMessage = "No active company selected.";
            return;
        }

        // Name is required for both create and update, even though a system-defined update does
        // not send it.
        if (string.IsNullOrWhiteSpace(FormName))
        {
            ErrorMessage = "Voucher Type Name is required.";
            return;
        }

        IsLoading = true;
        ErrorMessage = null;

        try
        {
            // Edit mode without an Id falls through to create.
            if (IsEditMode && EditingId.HasValue)
            {
                // Blank prefix or suffix is sent as null; a system-defined type sends a null name
                // so its name is not changed.
                var request = new UpdateVoucherTypeRequest(
                    NumberingMethod,
                    string.IsNullOrWhiteSpace(Prefix) ? null : Prefix.Trim(),
                    string.IsNullOrWhiteSpace(Suffix) ? null : Suffix.Trim(),
                    ResetNumberingEachFY,
                    IsNarrationMandatory,
                    IsApprovalRequired,
                    StartingNumber,
                    NumberWidth,
                    FillWithZero,
                    SelectedDefaultLedger?.Id,
                    IsDefault,
                    IsSystemDefined ? null : FormName.Trim(),
                    Abbreviation: Abbreviation ?? string.Empty,
                    PrintTitle: PrintTitle ?? string.Empty,
                    Declaration: Declaration ?? string.Empty,
                    Jurisdiction: Jurisdiction ?? string.Empty);

                var updated = await _client.VoucherTypes.UpdateAsync(companyId, EditingId.Value, request);
                // Replaces the row with the server's copy by Id; if the row is gone locally, only
                // the selection is updated.
                var idx = VoucherTypes.IndexOf(VoucherTypes.FirstOrDefault(v => v.Id == EditingId.Value));
                if (idx >= 0) VoucherTypes[idx] = updated;
                SelectedVoucherType = updated;
                StatusMessage = $"Updated voucher type '{updated.Name}'.";
            }
            else
            {
                // Sends the effective category, so the POS or MFG toggle creates a PosInvoice or
                // ManufacturingJournal type.
                var request = new CreateVoucherTypeRequest(
                    FormName.Trim(),
                    EffectiveCategory,
                    NumberingMethod,
                    string.IsNullOrWhiteSpace(Prefix) ? null : Prefix.Trim(),
                    string.IsNullOrWhiteSpace(Suffix) ? null : Suffix.Trim(),
                    ResetNumberingEachFY,
                    StartingNumber,
                    NumberWidth,
                    FillWithZero,
                    IsNarrationMandatory,
                    IsApprovalRequired,
                    SelectedDefaultLedger?.Id,
                    IsDefault,
                    Abbreviation: Abbreviation,
                    PrintTitle: PrintTitle,
                    Declaration: Declaration,
                    Jurisdiction: Jurisdiction);

                // The created type is appended locally instead of reloading the list.
                var created = await _client.VoucherTypes.CreateAsync(companyId, request);
                VoucherTypes.Add(created);
                SelectedVoucherType = created;
                StatusMessage = $"Created voucher type '{created.Name}'.";
            }

            // Counts and filter are rebuilt because a category may have been added or changed.
            UpdateCounts();
            ApplyFilter();
            // Closing happens only after a successful save.
            IsFormOpen = false;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Save failed: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Marks a type as the default for its category on the server, then reloads everything.
    /// </summary>
    [RelayCommand]
    public async Task SetDefaultAsync(VoucherTypeDto? vt)
    {
        vt ??= SelectedVoucherType;
        if (vt is null) return;

        var companyId = GetCompanyId();
        if (companyId == Guid.Empty) return;

        IsLoading = true;
        ErrorMessage = null;

        try
        {
            var updated = await _client.VoucherTypes.SetDefaultAsync(companyId, vt.Id);
            // A full reload is used instead of patching one row, so any other rows the call
            // changed are refreshed too. The reload's own finally also clears the loading flag.
            await LoadVoucherTypesAsync();
            // Set after the reload so it replaces the "Loaded N voucher types." message.
            StatusMessage = $"Voucher type '{updated.Name}' set as default for {updated.Category}.";
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to set default: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Deletes a user-defined type on the server, then removes it locally and clears the selection
    /// if it was selected.
    /// </summary>
    [RelayCommand]
    public async Task DeleteVoucherTypeAsync(VoucherTypeDto? vt)
    {
        vt ??= SelectedVoucherType;
        if (vt is null) return;

        var companyId = GetCompanyId();
        if (companyId == Guid.Empty) return;

        // Blocked locally with a message before any server call.
        if (vt.IsSystemDefined)
        {
            ErrorMessage = "System defined voucher types cannot be deleted.";
            return;
        }

        IsLoading = true;
        ErrorMessage = null;

        try
        {
            await _client.VoucherTypes.DeleteAsync(companyId, vt.Id);
            // The local list changes only after the server delete succeeds.
            VoucherTypes.Remove(vt);
            UpdateCounts();
            ApplyFilter();
            // Compared by Id so the selection clears even if it is a different object for the same
            // type.
            if (SelectedVoucherType?.Id == vt.Id)
            {
                SelectedVoucherType = null;
            }
            StatusMessage = $"Voucher type '{vt.Name}' deleted.";
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Delete failed: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Opens the new-voucher screen for the given or selected type; nothing happens when neither
    /// exists.
    /// </summary>
    [RelayCommand]
    public void CreateVoucher(VoucherTypeDto? vt)
    {
        vt ??= SelectedVoucherType;
        if (vt is null) return;

        _mainViewModel.NavigateToNewVoucher(vt);
    }

    [RelayCommand]
    public void Back()
    {
        _mainViewModel.NavigateToAccountMaster();
    }

    /// <summary>
    /// Only counts while the form is open, so a closed form never blocks leaving the screen.
    /// </summary>
    public bool HasUnsavedChanges => IsFormOpen && _changes.IsChanged;

    /// <summary>
    /// Discarding just closes the form; the edited values stay in the fields until the next open
    /// resets them.
    /// </summary>
    public void DiscardChanges() => CloseForm();

    /// <summary>
    /// Returns true only when it used the key. Escape with the form open closes it without checking
    /// for unsaved changes; any other key, or Escape with the form closed, is left for the caller.
    /// </summary>
    public bool HandleKey(Key key, KeyModifiers modifiers, bool inTextInput = false)
    {
        if (key == Key.Escape)
        {
            if (IsFormOpen)
            {
                CloseForm();
                return true;
            }
            return false;
        }
        return false;
    }
}
