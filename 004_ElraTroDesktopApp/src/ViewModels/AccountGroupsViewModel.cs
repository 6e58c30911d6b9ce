/*
 * Lists, creates, edits and deletes the account groups of the active company through the client
 * API. LoadCoreAsync fills Groups; from Groups, RebuildRows builds the sorted display rows and
 * FillParentChoices builds the "Under" options. One set of New* form fields serves both create and
 * edit: IsCreateMode shows the form, and EditingGroupId decides whether a save updates or creates.
 * In spot mode, another screen opens the form through BeginSpotAsync and gets SpotCreated or
 * SpotCancelled back. Each mutating command stops and shows a message when
 * Infrastructure.BranchMasters.FromHq is set.
 */
using System.Collections.ObjectModel;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.AccountGroups.Commands;
using BranoRel.Application.Features.AccountGroups.Dtos;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

public partial class AccountGroupsViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ISpotCreateForm
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    private readonly FormChangeTracker _changes;
    private readonly MainWindowViewModel _mainViewModel;

    [ObservableProperty]
    private ObservableCollection<AccountGroupDto> _groups = [];

    [ObservableProperty]
    private ObservableCollection<AccountGroupDto> _parentChoices = [];

    [ObservableProperty]
    private ObservableCollection<AccountGroupRow> _rows = [];

    [ObservableProperty]
    private AccountGroupDto? _selectedGroup;

    [ObservableProperty]
    private AccountGroupDto? _parentGroup;

    [ObservableProperty]
    private AccountGroupRow? _selectedRow;

    [ObservableProperty]
    private bool _isPrimaryGroup;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private bool _isCreateMode;

    [ObservableProperty]
    private Guid? _editingGroupId;

    [ObservableProperty]
    private string _formTitle = "Create Account Group";

    [ObservableProperty]
    private string _newName = string.Empty;

    [ObservableProperty]
    private GroupNature _newNature = GroupNature.Asset;

    [ObservableProperty]
    private BalanceType _newNormalBalance = BalanceType.Debit;

    [ObservableProperty]
    private bool _affectsGrossProfit;

    /// <summary>
    /// Until the group is marked primary or a parent is chosen, this shows a hint instead of
    /// values. For example, after choosing a parent whose nature is Liability and balance is
    /// Credit, it reads "Liability (normal balance Credit)".
    /// </summary>
    public string NatureText =>
        IsPrimaryGroup || ParentGroup is not null
            ? $"{NewNature} (normal balance {NewNormalBalance})"
            : "Picked up from the group you choose under \"Under\"";

    public AccountGroupsViewModel(
        IElraTroClient client,
        ISettingsStore settings,
        MainWindowViewModel mainViewModel)
    {
        _client = client;
        _settings = settings;
        _changes = FormChangeTracker.Watch(this, nameof(IsCreateMode), new[] { "New" }, Array.Empty<string>());
        _mainViewModel = mainViewModel;
    }

    /// <summary>
    /// A chosen parent copies its nature, normal balance and gross-profit flag onto the form.
    /// Clearing the parent to null keeps the last values. NatureText is raised by hand because it
    /// is computed, not generated.
    /// </summary>
    partial void OnParentGroupChanged(AccountGroupDto? value)
    {
        if (value is not null)
        {
            NewNature = value.Nature;
            NewNormalBalance = value.NormalBalance;
            AffectsGrossProfit = value.AffectsGrossProfit;
        }
        OnPropertyChanged(nameof(NatureText));
    }

    /// <summary>
    /// The grid selects rows, but edit and delete act on SelectedGroup, so a row selection is
    /// passed through to its DTO.
    /// </summary>
    partial void OnSelectedRowChanged(AccountGroupRow? value)
    {
        SelectedGroup = value?.Dto;
    }

    /// <summary>
    /// A missing setting becomes Guid.Empty, which load, save and delete treat as "no active
    /// company" and stop.
    /// </summary>
    private Guid GetCompanyId()
    {
        Guid? id = _settings.Get<Guid?>("ActiveCompanyId", null);
        return id ?? Guid.Empty;
    }

    /// <summary>
    /// Changes count only while the form is open, so a closed form never blocks navigation.
    /// </summary>
    public bool HasUnsavedChanges => IsCreateMode && _changes.IsChanged;
    public void DiscardChanges() => CancelEdit();

    /// <summary>
    /// Escape with no modifiers closes an open form even while a text box has focus. Returning true
    /// marks the key as consumed.
    /// </summary>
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
    public async Task LoadGroupsAsync()
    {
        await LoadCoreAsync();
    }

    /// <summary>
    /// The name lookup is keyed by Id, so ToDictionary throws if Groups holds a duplicate Id. A
    /// group whose ParentGroupId is null, or points to a group missing from the list, is shown
    /// under "Primary".
    /// </summary>
    private void RebuildRows()
    {
        var names = Groups.ToDictionary(g => g.Id, g => g.Name);

        Rows = new ObservableCollection<AccountGroupRow>(
            Groups.OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => new AccountGroupRow(
                    g,
                    g.ParentGroupId is Guid parentId && names.TryGetValue(parentId, out string? parentName)
                        ? parentName
                        : "Primary")));
    }

    /// <summary>
    /// When editing, the group itself and all its descendants are removed from the choices, because
    /// any of them as parent would form a cycle. The loop repeats until a pass adds nothing. For
    /// example, when editing A with B under A and C under B, passes add B and then C. If B precedes
    /// C in the list, one pass adds both, and the next pass confirms nothing new. HashSet.Add
    /// returns false for known ids, so the loop ends.
    /// </summary>
    private void FillParentChoices(Guid? editingId)
    {
        var exclude = new HashSet<Guid>();
        if (editingId is Guid id)
        {
            exclude.Add(id);
            bool grew = true;
            while (grew)
            {
                grew = false;
                foreach (AccountGroupDto g in Groups)
                {
                    if (g.ParentGroupId is Guid parent && exclude.Contains(parent)
                        && exclude.Add(g.Id))
                    {
                        grew = true;
                    }
                }
            }
        }

        ParentChoices = new ObservableCollection<AccountGroupDto>(
            Groups.Where(g => !exclude.Contains(g.Id))
                .OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Without an active company it returns silently and leaves StatusMessage untouched. On
    /// failure, Groups and Rows keep their previous contents, and only the status shows the error.
    /// </summary>
    private async Task LoadCoreAsync()
    {
        Guid companyId = GetCompanyId();
        if (companyId == Guid.Empty)
        {
            return;
        }

        IsLoading = true;
        StatusMessage = "Loading account groups...";
        try
        {
            var list = await _client.AccountGroups.GetAllAsync(companyId);
            Groups = new ObservableCollection<AccountGroupDto>(list);
            RebuildRows();
            StatusMessage = $"Loaded {Groups.Count} account groups.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Set only by BeginSpotAsync. Once it is set, cancelling and creating raise the spot events
    /// instead of closing the form.
    /// </summary>
    public bool IsSpotMode { get; private set; }

    /// <summary>
    /// When the form could not be opened, this gives the reason. That is the HQ message
    /// ToggleCreateMode left in StatusMessage, or a generic text if the status is blank.
    /// </summary>
    public string? SpotRefusal => IsCreateMode
        ? null
        : (string.IsNullOrWhiteSpace(StatusMessage) ? "This master cannot be created here." : StatusMessage);

    public event Action<object?>? SpotCreated;
    public event Action? SpotCancelled;

    /// <summary>
    /// Groups are loaded first because ToggleCreateMode builds the parent choices from Groups. The
    /// toggle runs only if the form is closed. If the form is still closed afterwards (the HQ
    /// block), it returns and leaves the refusal text in StatusMessage.
    /// </summary>
    public async Task BeginSpotAsync(string? name)
    {
        IsSpotMode = true;
        await LoadGroupsAsync();
        if (IsCreateMode is false)
        {
            ToggleCreateMode();
        }
        if (IsCreateMode is false)
        {
            return;
        }
        // Clears the "Loaded N account groups" text and prefills the trimmed name passed by the
        // caller.
        StatusMessage = string.Empty;
        NewName = name?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Opening resets every field to create defaults. ParentGroup is cleared after the choices are
    /// rebuilt, and a null parent copies nothing, so the defaults stay. Closing leaves the field
    /// values as they are.
    /// </summary>
    [RelayCommand]
    public void ToggleCreateMode()
    {
        if (Infrastructure.BranchMasters.FromHq)
        {
            StatusMessage = Infrastructure.BranchMasters.Message;
            return;
        }
        IsCreateMode = !IsCreateMode;
        if (IsCreateMode)
        {
            EditingGroupId = null;
            FormTitle = "Create Account Group";
            NewName = string.Empty;
            NewNature = GroupNature.Asset;
            NewNormalBalance = BalanceType.Debit;
            AffectsGrossProfit = false;
            IsPrimaryGroup = false;
            FillParentChoices(null);
            ParentGroup = null;
            OnPropertyChanged(nameof(NatureText));
        }
    }

    [RelayCommand]
    public void EditSelectedGroup()
    {
        if (SelectedGroup is null)
        {
            return;
        }

        EditingGroupId = SelectedGroup.Id;
        NewName = SelectedGroup.Name;
        FillParentChoices(SelectedGroup.Id);
        IsPrimaryGroup = SelectedGroup.ParentGroupId is null;
        // Setting ParentGroup copies the parent's nature and balance through OnParentGroupChanged.
        // The next three lines must follow it so the group's own values win.
        ParentGroup = ParentChoices.FirstOrDefault(g => g.Id == SelectedGroup.ParentGroupId);
        NewNature = SelectedGroup.Nature;
        NewNormalBalance = SelectedGroup.NormalBalance;
        AffectsGrossProfit = SelectedGroup.AffectsGrossProfit;
        OnPropertyChanged(nameof(NatureText));
        FormTitle = $"Edit Group - {SelectedGroup.Name}";
        IsCreateMode = true;
    }

    /// <summary>
    /// In spot mode this only raises SpotCancelled and leaves the form open for the host to close.
    /// </summary>
    [RelayCommand]
    public void CancelEdit()
    {
        if (IsSpotMode)
        {
            SpotCancelled?.Invoke();
            return;
        }

        IsCreateMode = false;
        EditingGroupId = null;
        FormTitle = "Create Account Group";
    }

    /// <summary>
    /// Checks run in order: the HQ block, then a name and company, then a parent unless the group
    /// is primary. A primary group sends a null parent id.
    /// </summary>
    [RelayCommand]
    public async Task SaveGroupAsync()
    {
        if (Infrastructure.BranchMasters.FromHq)
        {
            StatusMessage = Infrastructure.BranchMasters.Message;
            return;
        }
        Guid companyId = GetCompanyId();
        if (companyId == Guid.Empty || string.IsNullOrWhiteSpace(NewName))
        {
            StatusMessage = "Group name is required.";
            return;
        }
        if (ParentGroup is null && !IsPrimaryGroup)
        {
            StatusMessage = "Choose the group this one comes under (Under).";
            return;
        }

        IsLoading = true;
        try
        {
            if (EditingGroupId is Guid editId)
            {
                // The two commands take nature, balance and the gross-profit flag in different
                // positions, so keep each argument list as it stands.
                var request = new UpdateAccountGroupCommand(
                    companyId,
                    editId,
                    NewName.Trim(),
                    ParentGroup?.Id,
                    AffectsGrossProfit,
                    NewNature,
                    NewNormalBalance);

                var updated = await _client.AccountGroups.UpdateAsync(companyId, editId, request);
                // If the updated id is missing from Groups, IndexOf(null) returns -1 and the list
                // is left unchanged.
                int index = Groups.IndexOf(Groups.FirstOrDefault(g => g.Id == updated.Id)!);
                if (index >= 0)
                {
                    Groups[index] = updated;
                }
                RebuildRows();
                SelectedGroup = updated;
                CancelEdit();
                StatusMessage = $"Updated group '{updated.Name}'.";
            }
            else
            {
                var request = new CreateAccountGroupCommand(
                    companyId,
                    NewName.Trim(),
                    ParentGroup?.Id,
                    NewNature,
                    NewNormalBalance,
                    AffectsGrossProfit);

                // The new group is appended without reloading. In spot mode, the host receives the
                // DTO and the form stays open.
                var created = await _client.AccountGroups.CreateAsync(companyId, request);
                Groups.Add(created);
                RebuildRows();
                SelectedGroup = created;
                if (IsSpotMode)
                {
                    SpotCreated?.Invoke(created);
                    return;
                }
                CancelEdit();
                StatusMessage = $"Created group '{created.Name}'.";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Save failed: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Only the selected group is deleted. System-defined groups are refused before any request is
    /// sent.
    /// </summary>
    [RelayCommand]
    public async Task DeleteGroupAsync()
    {
        if (Infrastructure.BranchMasters.FromHq)
        {
            StatusMessage = Infrastructure.BranchMasters.Message;
            return;
        }
        if (SelectedGroup is null)
        {
            return;
        }

        Guid companyId = GetCompanyId();
        if (companyId == Guid.Empty)
        {
            return;
        }

        if (SelectedGroup.IsSystemDefined)
        {
            StatusMessage = "System defined groups cannot be deleted.";
            return;
        }

        IsLoading = true;
        try
        {
            await _client.AccountGroups.DeleteAsync(companyId, SelectedGroup.Id);
            // Removes the group by reference from the list shown, then closes any open form.
            Groups.Remove(SelectedGroup);
            RebuildRows();
            SelectedGroup = null;
            CancelEdit();
            StatusMessage = "Group deleted.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Delete failed: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Leaves this screen without checking for unsaved form changes.
    /// </summary>
    [RelayCommand]
    public void Back()
    {
        _mainViewModel.NavigateToAccountMaster();
    }
}
