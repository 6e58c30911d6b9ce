using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Inventory.Commands;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// A small maintenance screen for a flat reference list - stock item groups or stock categories - with
/// a code, a name, an optional parent and an active flag. Two simple masters, one ViewModel.
/// </summary>
public partial class SimpleMasterViewModel : ViewModelBase, IKeyboardScreen, ISpotCreateForm
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;

    [ObservableProperty] private SimpleMasterKind _kind;
    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private string _subtitle = string.Empty;
    [ObservableProperty] private bool _hasCode;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private SimpleMasterRow? _selected;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowCancel), nameof(ShowActive))] private Guid? _editingId;
    [ObservableProperty] private string _formName = string.Empty;
    [ObservableProperty] private string? _formCode;
    [ObservableProperty] private SimpleMasterRow? _formParent;
    [ObservableProperty] private bool _formIsActive = true;
    [ObservableProperty] private string _formTitle = "New";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsNotBusy))] private bool _isLoading;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;

    private System.Collections.Generic.List<SimpleMasterRow> _all = new();

    public ObservableCollection<SimpleMasterRow> Rows { get; } = new();
    public ObservableCollection<SimpleMasterRow> ParentChoices { get; } = new();

    public SimpleMasterViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
    }

    private Guid CompanyId => _settings.Get<Guid?>("ActiveCompanyId", null) ?? Guid.Empty;

    public string SheetKey => Kind == SimpleMasterKind.ItemGroups ? "StockItemGroups" : "StockCategories";
    public bool IsItemGroups => Kind == SimpleMasterKind.ItemGroups;
    public bool IsNotBusy => !IsLoading;

    /// <summary>Cancel shows while an entry is being edited, and in the spot-create popup.</summary>
    public bool ShowCancel => IsSpotMode || EditingId is not null;

    /// <summary>The active flag is saved only when an existing item group is updated.</summary>
    public bool ShowActive => IsItemGroups && EditingId is not null;

    /// <summary>
    /// True when this screen is hosted as a spot-create popup rather than as a normal navigable page.
    /// </summary>
    public bool IsSpotMode { get; private set; }

    /// <summary>
    /// Short explanation shown instead of a form when this branch is not allowed to define its own
    /// category (<see cref="Infrastructure.BranchMasters"/>) - masters come down from HQ only.
    /// </summary>
    public string? SpotRefusal => Infrastructure.BranchMasters.FromHq ? Infrastructure.BranchMasters.Message : null;

    /// <summary>
    /// Raised once a spot-mode create succeeds, carrying the newly created DTO (StockItemGroupDto or
    /// StockCategoryDto, chosen by Kind).
    /// </summary>
    public event Action<object>? SpotCreated;

    /// <summary>
    /// Raised when a spot-mode form is cancelled - closes the popup without selecting anything.
    /// </summary>
    public event Action? SpotCancelled;

    [RelayCommand]
    public void CancelSpot()
    {
        SpotCancelled?.Invoke();
    }

    /// <summary>Cancel (Esc): the popup closes; on the screen the edit is dropped for a new entry.</summary>
    [RelayCommand]
    public void Cancel()
    {
        if (IsSpotMode) CancelSpot();
        else New();
    }

    /// <summary>
    /// Put this screen into spot-create mode: preselects the requested kind (item group or stock
    /// category), loads the list, starts a New form, and pre-fills the Name box with
    /// <paramref name="name"/>. A successful save raises <see cref="SpotCreated"/>.
    /// </summary>
    public async Task BeginSpotAsync(SimpleMasterKind kind, string name)
    {
        IsSpotMode = true;
        Kind = kind;
        OnPropertyChanged(nameof(SheetKey));
        OnPropertyChanged(nameof(IsItemGroups));
        HasCode = true;
        Title = kind == SimpleMasterKind.ItemGroups ? "Item Groups" : "Stock Categories";

        // Here the load is awaited before New(), so the parent list is already filled when the
        // form opens.
        await LoadAsync();
        New();

        // Set after New(), which clears FormName; a null name becomes an empty string.
        FormName = name?.Trim() ?? string.Empty;
    }

    /// <summary>Point this screen at one of the simple masters and load it.</summary>
    public void Configure(SimpleMasterKind kind)
    {
        Kind = kind;
        OnPropertyChanged(nameof(SheetKey));
        OnPropertyChanged(nameof(IsItemGroups));
        HasCode = true;    // both of these have a code

        Title = kind == SimpleMasterKind.ItemGroups ? "Item Groups" : "Stock Categories";
        Subtitle = kind == SimpleMasterKind.ItemGroups
            ? "Departments and families your stock items belong to, e.g. Groceries > Pulses"
            : "Tax and product classifications, e.g. 5% GST Food, Cosmetics";

        // New() runs before the load finishes, so the parent choices first hold only the top-level
        // entry. LoadAsync is not awaited here, and its failures show up through ErrorMessage.
        New();
        _ = LoadAsync();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Guid.Empty stands for no active company being selected in settings, and nothing is
        // requested in that case.
        if (CompanyId == Guid.Empty) { ErrorMessage = "Select a company first."; return; }

        IsLoading = true;
        ErrorMessage = null;
        try
        {
            if (Kind == SimpleMasterKind.ItemGroups)
            {
                var groups = await _client.Inventory.GetItemGroupsAsync(CompanyId);
                _all = groups.Select(g => new SimpleMasterRow
                {
                    Id = g.Id, Name = g.Name, Code = g.Code,
                    ParentId = g.ParentGroupId, ParentName = g.ParentGroupName, IsActive = g.IsActive,
                }).ToList();
            }
            else
            {
                var categories = await _client.Inventory.GetStockCategoriesAsync(CompanyId);
                _all = categories.Select(c => new SimpleMasterRow
                {
                    Id = c.Id, Name = c.Name, Code = c.Code,
                    ParentId = c.ParentCategoryId, ParentName = c.ParentCategoryName, IsActive = c.IsActive,
                    ProductType = c.ProductType,
                }).ToList();
            }

            // Rows are ordered by their parent's name, or by their own name when top level, so
            // children tend to sit near parents of the same name; ties are then ordered by name.
            _all = _all.OrderBy(r => r.ParentName ?? r.Name).ThenBy(r => r.Name).ToList();
            ApplyFilter();
            StatusMessage = $"{_all.Count} {Title.ToLowerInvariant()}";
        }
        catch (Exception ex)
        {
            ErrorMessage = "Could not load " + Title.ToLowerInvariant() + ": " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void ApplyFilter()
    {
        Rows.Clear();
        // An empty or whitespace search shows every row. Otherwise the match is a case-insensitive
        // substring of the name or the code, and rows without a code match only on name.
        foreach (var row in _all.Where(r =>
            string.IsNullOrWhiteSpace(SearchText) ||
            r.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
            (r.Code?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false)))
        {
            Rows.Add(row);
        }
        // The parent list is rebuilt from _all, not from the filtered Rows, so a search never
        // hides possible parents.
        RefreshParentChoices();
    }

    private void RefreshParentChoices()
    {
        ParentChoices.Clear();
        // No parent, plus everything else - an entry cannot be its own parent.
        ParentChoices.Add(new SimpleMasterRow { Id = Guid.Empty, Name = "(None - top level)" });
        // When EditingId is null this keeps every row, because no row Id is null.
        foreach (var row in _all.Where(r => r.Id != EditingId))
            ParentChoices.Add(row);
    }

    [RelayCommand]
    public void New()
    {
        // Branches whose masters come from HQ cannot open a New form. The same check guards
        // SaveAsync and DeleteAsync.
        if (Infrastructure.BranchMasters.FromHq) { ErrorMessage = Infrastructure.BranchMasters.Message; return; }
        EditingId = null;
        Selected = null;
        FormName = string.Empty;
        FormCode = null;
        FormIsActive = true;
        RefreshParentChoices();
        // The first choice is always the top-level entry that RefreshParentChoices adds.
        FormParent = ParentChoices.FirstOrDefault();
        FormTitle = Kind == SimpleMasterKind.ItemGroups ? "New item group" : "New stock category";
        // Not awaited, so New() stays synchronous; the suggested code can arrive after the user
        // has started typing.
        _ = FillNextCodeAsync();
    }

    /// <summary>
    /// Pre-fill the code box with the next code suggested by the server - advisory only; the user can
    /// still type over it freely.
    /// </summary>
    private async Task FillNextCodeAsync()
    {
        if (CompanyId == Guid.Empty) return;
        try
        {
            var kind = Kind;
            var next = await _client.Inventory.GetNextMasterCodeAsync(CompanyId, kind == SimpleMasterKind.StockCategories);
            // The kind is captured before the await and rechecked after, so a slow reply for the
            // previous kind cannot land in the form; the suggestion is also dropped if the user
            // has started editing an entry or already typed a code.
            if (next is not null && EditingId is null && Kind == kind && string.IsNullOrWhiteSpace(FormCode))
                FormCode = next;
        }
        catch { /* advisory only - never block New() if the suggestion call fails */ }
    }

    [RelayCommand]
    public async Task SaveAsync()
    {
        if (Infrastructure.BranchMasters.FromHq) { ErrorMessage = Infrastructure.BranchMasters.Message; return; }
        if (string.IsNullOrWhiteSpace(FormName))
        {
            ErrorMessage = "Name is required.";
            return;
        }

        // The "(None - top level)" entry carries Guid.Empty, which is turned into a null parent
        // here; a null FormParent is treated the same way.
        var parentId = FormParent?.Id is { } p && p != Guid.Empty ? p : (Guid?)null;
        // RefreshParentChoices already leaves the edited entry out of the parent list, so this
        // catches only a FormParent that was set from somewhere else. Only direct self-parenting
        // is checked; deeper cycles are not.
        if (parentId is not null && parentId == EditingId)
        {
            ErrorMessage = "An entry cannot be its own parent.";
            return;
        }

        IsLoading = true;
        ErrorMessage = null;
        try
        {
            var name = FormName.Trim();
            var code = string.IsNullOrWhiteSpace(FormCode) ? null : FormCode.Trim();

            // Accepts one to three ASCII digits that are not all zeros, so "7", "07" and "999"
            // pass while "000", "1000", "12a" and "-5" are rejected. The code is trimmed but not
            // padded, so "7" is sent as typed.
            if (code is not null && (code.Length > 3 || !code.All(char.IsAsciiDigit) || code.All(c => c == '0')))
            {
                ErrorMessage = "The code must be a number of 1 to 3 digits (001 to 999).";
                // This return is inside the try, so the finally block would clear IsLoading
                // anyway.
                IsLoading = false;
                return;
            }

            if (Kind == SimpleMasterKind.ItemGroups)
            {
                if (EditingId is { } groupId)
                {
                    await _client.Inventory.UpdateItemGroupAsync(CompanyId, groupId,
                        new UpdateStockItemGroupCommand(CompanyId, groupId, name, FormIsActive, parentId, code));
                }
                else
                {
                    var created = await _client.Inventory.CreateItemGroupAsync(CompanyId,
                        new CreateStockItemGroupCommand(CompanyId, name, parentId, code));
                    // In spot mode the created DTO is handed to the host and the method returns
                    // without reloading or resetting the form; the finally block still clears
                    // IsLoading.
                    if (IsSpotMode)
                    {
                        SpotCreated?.Invoke(created);
                        return;
                    }
                }
            }
            else
            {
                if (EditingId is { } categoryId)
                {
                    // Keep the category's existing product type; this screen does not edit it.
                    var existingType = _all.FirstOrDefault(r => r.Id == categoryId)?.ProductType;
                    await _client.Inventory.UpdateStockCategoryAsync(CompanyId, categoryId,
                        new UpdateStockCategoryCommand(CompanyId, categoryId, name, code, parentId, existingType));
                }
                else
                {
                    var createdCategory = await _client.Inventory.CreateStockCategoryAsync(CompanyId,
                        new CreateStockCategoryCommand(CompanyId, name, code, parentId, null));
                    if (IsSpotMode)
                    {
                        SpotCreated?.Invoke(createdCategory);
                        return;
                    }
                }
            }

            StatusMessage = "Saved " + name + ".";
            await LoadAsync();
            New();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Could not save: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task DeleteAsync()
    {
        if (Infrastructure.BranchMasters.FromHq) { ErrorMessage = Infrastructure.BranchMasters.Message; return; }
        if (EditingId is not { } id) { ErrorMessage = "Select an entry to delete."; return; }

        IsLoading = true;
        ErrorMessage = null;
        try
        {
            if (Kind == SimpleMasterKind.ItemGroups)
                await _client.Inventory.DeleteItemGroupAsync(CompanyId, id);
            else
                await _client.Inventory.DeleteStockCategoryAsync(CompanyId, id);

            // FormName is read before New() clears it.
            StatusMessage = "Deleted " + FormName + ".";
            await LoadAsync();
            New();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Could not delete (it may still be used by stock items): " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    partial void OnSelectedChanged(SimpleMasterRow? value)
    {
        // Clearing the selection, which New() does, leaves the form as it is.
        if (value is null) return;
        EditingId = value.Id;
        FormName = value.Name;
        FormCode = value.Code;
        FormIsActive = value.IsActive;
        RefreshParentChoices();
        // Missing ParentId maps to the top-level entry. If the parent is not in _all, this yields
        // null, which SaveAsync treats as top level.
        FormParent = ParentChoices.FirstOrDefault(p => p.Id == (value.ParentId ?? Guid.Empty));
        FormTitle = "Edit " + value.Name;
        ErrorMessage = null;
    }

    /// <summary>Esc while editing an entry = drop the edit and start a new entry.</summary>
    public bool HandleKey(Key key, KeyModifiers modifiers, bool inTextInput = false)
    {
        if (key == Key.Escape)
        {
            // Esc is consumed only while editing; on a New form it is passed on.
            if (EditingId is not null) { New(); return true; }
            return false;
        }

        return false;
    }
}
