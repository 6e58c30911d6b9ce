using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Companies.Commands;
using BranoRel.Application.Features.Companies.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

public partial class CompanySwitcherViewModel : ViewModelBase
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;

    [ObservableProperty] private ObservableCollection<CompanyDto> _companies = new();
    [ObservableProperty] private CompanyDto? _selectedCompany;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isCreateMode;
    [ObservableProperty] private string _newCompanyName = string.Empty;
    [ObservableProperty] private string _currentDatabaseName = "ElraTro";
    [ObservableProperty] private bool _isRenameDatabaseMode;
    [ObservableProperty] private string _renameDatabaseInput = string.Empty;
    [ObservableProperty] private string? _statusMessage;

    // Default company to open on sign-in, kept in the DefaultCompanyId setting.
    [ObservableProperty] private Guid? _defaultCompanyId;

    // Consolidate / Group companies form.
    [ObservableProperty] private bool _isGroupFormOpen;
    [ObservableProperty] private Guid? _editingGroupId;
    public ObservableCollection<GroupMemberChoice> GroupMemberChoices { get; } = new();
    [ObservableProperty] private string _groupName = string.Empty;

    public CompanySwitcherViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
        // If no name is saved, it falls back to "ElraTro", the same value the field starts
        // with.
        CurrentDatabaseName = _settings.Get<string>("DatabaseName") ?? "ElraTro";
        RenameDatabaseInput = CurrentDatabaseName;
    }

    partial void OnDefaultCompanyIdChanged(Guid? value) => OnPropertyChanged(nameof(DefaultCompanyText));

    partial void OnEditingGroupIdChanged(Guid? value)
    {
        OnPropertyChanged(nameof(GroupFormTitle));
        OnPropertyChanged(nameof(GroupSaveText));
    }

    [RelayCommand]
    public void ToggleRenameDatabase()
    {
        IsRenameDatabaseMode = !IsRenameDatabaseMode;
        if (IsRenameDatabaseMode)
        {
            // The input is reset to the stored name each time the form opens, so text from an
            // earlier cancelled edit is dropped.
            RenameDatabaseInput = CurrentDatabaseName;
        }
    }

    [RelayCommand]
    public void SaveRenameDatabase()
    {
        if (string.IsNullOrWhiteSpace(RenameDatabaseInput))
        {
            StatusMessage = "Database name cannot be empty.";
            return;
        }

        try
        {
            var newName = RenameDatabaseInput.Trim();
            CurrentDatabaseName = newName;
            _settings.Set("DatabaseName", newName);

            // Also update the cached local connection string so startup uses the new database
            var currentConnString = _settings.Get<string>("ConnectionString");
            // Without a cached connection string, only the DatabaseName setting changes.
            if (!string.IsNullOrEmpty(currentConnString))
            {
                // Only the catalog is replaced, and server and credentials are kept. If the stored
                // string cannot be parsed, the builder throws and the catch reports it;
                // DatabaseName has already been saved by then.
                // On PostgreSQL the connection names its database with the Npgsql keywords.
                var connection = ElraTro.Desktop.Setup.DatabaseBackupService.IsPostgreSql
                    ? new Npgsql.NpgsqlConnectionStringBuilder(currentConnString) { Database = newName }.ConnectionString
                    : new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(currentConnString) { InitialCatalog = newName }.ConnectionString;
                _settings.Set("ConnectionString", connection);
            }

            IsRenameDatabaseMode = false;
            StatusMessage = $"Database configuration updated to '{newName}'.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Failed to update database: " + ex.Message;
        }
    }

    [RelayCommand]
    public void CancelRenameDatabase()
    {
        IsRenameDatabaseMode = false;
    }

    public bool LastLoadSucceeded { get; private set; }

    [RelayCommand]
    public async Task LoadCompaniesAsync()
    {
        IsLoading = true;
        // This stays false on failure, so callers can tell an empty list apart from a load that
        // failed.
        LastLoadSucceeded = false;
        StatusMessage = "Loading registered companies...";
        try
        {
            var list = await _client.Companies.GetAllAsync();
            Companies = new ObservableCollection<CompanyDto>(list);
            // Open the company the user was last working in if they still have it; otherwise the
            // first one they can see.
            var activeId = _settings.Get<Guid?>("ActiveCompanyId");
            // If the stored active company is missing or no longer in the list, the first company
            // is selected. An empty list leaves nothing selected.
            SelectedCompany = Companies.FirstOrDefault(c => c.Id == activeId) ?? Companies.FirstOrDefault();
            // The default company's label is looked up in the list just loaded.
            LoadDefaultFromSettings();
            // This is raised even when the default id did not change, because the label depends on
            // the new list. OnDefaultCompanyIdChanged fires only when the id changes.
            OnPropertyChanged(nameof(DefaultCompanyText));
            StatusMessage = null;
            LastLoadSucceeded = true;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not load your companies: " + ErpApi.Friendly(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Set by the shell - runs the pending-entry guard around switching company.
    /// </summary>
    public Action<Action>? Guard { get; set; }

    [RelayCommand]
    public void SelectCompany(CompanyDto? company)
    {
        if (company is null) return;
        // The shell's guard decides whether the switch happens, for example after dealing with
        // pending entries. Without a guard, the switch happens at once.
        if (Guard is not null) Guard.Invoke(() => SwitchTo(company));
        else SwitchTo(company);
    }

    private void SwitchTo(CompanyDto company)
    {
        if (company is not null)
        {
            SelectedCompany = company;
            _settings.Set("ActiveCompanyId", company.Id);
            _settings.Set("ActiveCompanyName", company.Name);
            CompanySelected?.Invoke(company);
        }
    }

    public event Action<CompanyDto>? CompanySelected;
    public event Action<CompanyDto>? CompanyDeleteRequested;

    [RelayCommand]
    public void DeleteCompany(CompanyDto? company)
    {
        if (company is null) return;
        if (Guard is not null) Guard.Invoke(() => DeleteNow(company));
        else DeleteNow(company);
    }

    /// <summary>
    /// This marks the company as active in settings before raising the request, so whoever handles
    /// the delete sees it as the current company.
    /// </summary>
    private void DeleteNow(CompanyDto company)
    {
        SelectedCompany = company;
        _settings.Set("ActiveCompanyId", company.Id);
        _settings.Set("ActiveCompanyName", company.Name);
        CompanyDeleteRequested?.Invoke(company);
    }

    [RelayCommand]
    public async Task CreateCompanyAsync(object? switchTo)
    {
        // No overlapping creates - a double press would insert the same company twice.
        if (IsLoading) return;
        if (string.IsNullOrWhiteSpace(NewCompanyName))
        {
            StatusMessage = "Enter the company name.";
            return;
        }
        // Create alone and Create & open both run through this - a XAML binding sends the
        // string "False" (converter parameters arrive as text), and a bool false means
        // the same "create and stay".
        var open = switchTo is not (string and "False" or false);
        IsLoading = true;
        try
        {
            // Sensible defaults: the current financial year, starting on 1 April.
            var today = DateTime.UtcNow;
            // April onward belongs to the financial year starting this calendar year, January to
            // March to the one before. For example, 15 Feb 2025 gives 1 Apr 2024, and 10 Apr 2025
            // gives 1 Apr 2025.
            var fyStartYear = today.Month >= 4 ? today.Year : today.Year - 1;
            var fyStart = new DateOnly(fyStartYear, 4, 1);
            var command = new CreateCompanyCommand(
                NewCompanyName.Trim(),
                fyStart,
                fyStart,
                true, false, false, false, false, false, false, false, null, null, null, null, null, null,
                false, null, true);

            var created = await _client.Companies.CreateAsync(command);
            Companies.Add(created);
            IsCreateMode = false;
            NewCompanyName = string.Empty;
            // "Create" stays put so several companies can be created in a row; "Create & open"
            // switches over.
            if (open) SelectCompany(created);
            else StatusMessage = $"{created.Name} is created. Click Open Company on it when you want to work in it.";
        }
        catch (Exception ex)
        {
            StatusMessage = "The company could not be created: " + ErpApi.Friendly(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    public string GroupFormTitle => EditingGroupId is null ? "New Group Company" : "Edit Group Company";
    public string GroupSaveText => EditingGroupId is null ? "Create Group" : "Save Group";

    public string DefaultCompanyText
    {
        get
        {
            var name = Companies.FirstOrDefault(c => c.Id == DefaultCompanyId)?.Name;
            return name is null ? "No default company - the last one used opens on sign-in." : $"Opens on sign-in: {name}";
        }
    }

    /// <summary>
    /// Called after the company list loads - refreshes the default company choice from
    /// settings for the header label.
    /// </summary>
    private void LoadDefaultFromSettings()
    {
        DefaultCompanyId = _settings.Get<Guid?>("DefaultCompanyId");
    }

    [RelayCommand]
    public async Task SetDefaultCompanyAsync(CompanyDto? company)
    {
        var id = company?.Id;
        try
        {
            await ErpApi.PutAsync<object?>(_client.HttpClient, "api/v1/auth/default-company",
                new { CompanyId = id });
            // Settings are changed only after the server accepts the change, so a failed call
            // leaves both sides on the old default.
            if (id is not null) _settings.Set("DefaultCompanyId", (Guid)id);
            else _settings.Remove("DefaultCompanyId");
            DefaultCompanyId = id;
            StatusMessage = company is null ? "Default company cleared." : $"{company.Name} will open when you sign in.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not set the default company: " + ErpApi.Friendly(ex);
        }
    }

    [RelayCommand]
    public void ClearDefaultCompany() => SetDefaultCompanyAsync(null);

    // Consolidate / Edit group - the member list, every real company with a checked flag.
    [RelayCommand]
    public void OpenGroupForm()
    {
        EditingGroupId = null;
        IsCreateMode = false;
        GroupName = string.Empty;
        GroupMemberChoices.Clear();
        // Group companies are left out so that a group cannot contain another group.
        foreach (var c in Companies.Where(c => !c.IsGroup))
            GroupMemberChoices.Add(new GroupMemberChoice(c.Id, c.Name));
        IsGroupFormOpen = true;
    }

    [RelayCommand]
    public async Task EditGroupAsync(CompanyDto? group)
    {
        if (group is null || !group.IsGroup) return;
        IsLoading = true;
        try
        {
            var detail = await ErpApi.GetAsync<BranoRel.Application.Features.GroupCompanies.GroupCompanyDetailDto>(
                _client.HttpClient, $"api/v1/group-companies/{group.Id}");
            EditingGroupId = group.Id;
            GroupName = detail.Name;
            GroupMemberChoices.Clear();
            // Ticked members first in their saved consolidation order, then the rest.
            foreach (var m in detail.Members.OrderBy(m => m.SortOrder))
                GroupMemberChoices.Add(new GroupMemberChoice(m.CompanyId, m.CompanyName) { IsChecked = true });
            // Members are matched by id, so every company appears once: saved members first, then
            // the unticked rest.
            foreach (var c in Companies.Where(c => !c.IsGroup && detail.Members.All(m => m.CompanyId != c.Id)))
                GroupMemberChoices.Add(new GroupMemberChoice(c.Id, c.Name));
            IsGroupFormOpen = true;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not open the group: " + ErpApi.Friendly(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public void MoveMemberUp(GroupMemberChoice? choice)
    {
        var i = choice is null ? -1 : GroupMemberChoices.IndexOf(choice);
        // Index 0 is already at the top, and -1 means no choice or an item not in the list.
        if (i > 0) GroupMemberChoices.Move(i, i - 1);
    }

    [RelayCommand]
    public void MoveMemberDown(GroupMemberChoice? choice)
    {
        var i = choice is null ? -1 : GroupMemberChoices.IndexOf(choice);
        // The last item cannot move down, and a missing item is ignored.
        if (i >= 0 && i < GroupMemberChoices.Count - 1) GroupMemberChoices.Move(i, i + 1);
    }

    [RelayCommand]
    public void CancelGroupForm() => IsGroupFormOpen = false;

    // Create, or save changes when editing - both as a group-company "company".
    [RelayCommand]
    public async Task CreateGroupAsync()
    {
        // Member ids are sent in list order, so moving a member up or down changes its position in
        // the saved group.
        var memberIds = GroupMemberChoices.Where(m => m.IsChecked).Select(m => m.Id).ToList();
        if (string.IsNullOrWhiteSpace(GroupName)) { StatusMessage = "Give the group a name."; return; }
        // A group needs at least two ticked members. Checking the list order keeps the
        // consolidation order the user chose.
        if (memberIds.Count < 2) { StatusMessage = "Choose at least 2 companies for the group."; return; }
        IsLoading = true;
        try
        {
            if (EditingGroupId is { } groupId)
            {
                var saved = await ErpApi.PutAsync<BranoRel.Application.Features.GroupCompanies.GroupCompanyDetailDto>(
                    _client.HttpClient, $"api/v1/group-companies/{groupId}",
                    new BranoRel.Application.Features.GroupCompanies.SaveGroupCompanyRequest(GroupName.Trim(), memberIds));
                // The index is taken from a copy, and the element is replaced through the indexer
                // so the collection raises a replace notification that the bound list shows.
                var existing = Companies.ToList().FindIndex(c => c.Id == groupId);
                // The record is copied with the new name because the entry is a record rather than
                // mutable state.
                if (existing >= 0) Companies[existing] = Companies[existing] with { Name = saved.Name };
                // If this group is the active company, its name in the header follows the save.
                var activeId = _settings.Get<Guid?>("ActiveCompanyId");
                // The stored header name is updated only when the edited group is the active
                // company.
                if (activeId == groupId) _settings.Set("ActiveCompanyName", saved.Name);
                IsGroupFormOpen = false;
                EditingGroupId = null;
                StatusMessage = $"Group '{saved.Name}' saved with {saved.Members.Count} member companies.";
            }
            else
            {
            // Nominal books start - a group carries no financial year of its own; the date fields
            // are required, so use the current financial year.
            var today = DateTime.Today;
            // This uses the local date, unlike the UTC date used when creating a single company.
            var fyStart = today.Month >= 4 ? new DateOnly(today.Year, 4, 1) : new DateOnly(today.Year - 1, 4, 1);
            var created = await _client.Companies.CreateAsync(new CreateCompanyCommand(
                GroupName.Trim(), fyStart, fyStart,
                false, false, false, false, false, false, false, false, null, null, null, null, null, null,
                true, memberIds, true));
            Companies.Add(created);
            IsGroupFormOpen = false;
            StatusMessage = $"Group company '{created.Name}' created - open it to see the combined reports.";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not create the group: " + ErpApi.Friendly(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }
}
