/*
 * Backs a screen that lists the active company's field salesmen and uses a single form to both add
 * and edit them. Each command reads the company id from settings. Without one, load and delete do
 * nothing and save reports that a name is required. Loading replaces the whole list from the API
 * client, while create, update and delete patch the in-memory list so the grid changes without a
 * reload. The form's fields and IsCreateMode are shared by every command, and whether
 * EditingSalesmanId is set decides if save updates or creates.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Salesmen.Commands;
using BranoRel.Application.Features.Salesmen.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

public partial class SalesmenViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    private readonly MainWindowViewModel _mainViewModel;

    [ObservableProperty]
    private ObservableCollection<SalesmanDto> _salesmen = new();

    [ObservableProperty]
    private SalesmanDto? _selectedSalesman;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _statusMessage;

    // Create/Edit mode
    [ObservableProperty]
    private bool _isCreateMode;

    /// <summary>
    /// Null means save creates a new salesman; a value means save updates that id. CancelEdit
    /// clears it.
    /// </summary>
    [ObservableProperty]
    private Guid? _editingSalesmanId; // becomes non-null in edit mode

    [ObservableProperty]
    private string _formTitle = "Add Field Salesman";

    [ObservableProperty]
    private string _newName = string.Empty;

    [ObservableProperty]
    private string _newCode = string.Empty;

    [ObservableProperty]
    private string _newPhone = string.Empty;

    [ObservableProperty]
    private string _newEmail = string.Empty;

    /// <summary>
    /// Tracks edits to the form. It is consulted only while the form is open, through
    /// HasUnsavedChanges.
    /// </summary>
    private readonly FormChangeTracker _changes;

    public SalesmenViewModel(IElraTroClient client, ISettingsStore settings, MainWindowViewModel mainViewModel)
    {
        _client = client;
        _settings = settings;
        _mainViewModel = mainViewModel;

        _changes = FormChangeTracker.Watch(this, nameof(IsCreateMode), new[] { "New" });
    }

    /// <summary>
    /// Read on every call, so switching company takes effect on the next command. A missing setting
    /// becomes Guid.Empty, which the commands treat as no company.
    /// </summary>
    private Guid GetCompanyId()
    {
        var id = _settings.Get<Guid?>("ActiveCompanyId");
        return id ?? Guid.Empty;
    }

    /// <summary>
    /// A closed form never counts as unsaved, whatever the tracker reports.
    /// </summary>
    public bool HasUnsavedChanges => IsCreateMode && _changes.IsChanged;

    /// <summary>
    /// Discarding closes the form but leaves the typed values; ToggleCreateMode blanks them when a
    /// new form opens.
    /// </summary>
    public void DiscardChanges() => CancelEdit();

    public bool HandleKey(Key key, KeyModifiers modifiers, bool inTextInput)
    {
        // Escape with no modifiers closes an open form and returns true to mark the key as
        // handled. inTextInput is not checked, so this also works while typing in a field.
        if (key == Key.Escape && modifiers == KeyModifiers.None && IsCreateMode)
        {
            CancelEdit();
            return true;
        }
        return false;
    }

    [RelayCommand]
    public async Task LoadSalesmenAsync()
    {
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty) return;

        IsLoading = true;
        StatusMessage = "Loading salesmen...";
        try
        {
            var items = await _client.Salesmen.GetAllAsync(companyId, false, CancellationToken.None);
            // A new collection instance is assigned, so bound views pick it up through the
            // property change. The selection is not reset here.
            Salesmen = new ObservableCollection<SalesmanDto>(items);
            StatusMessage = $"Loaded {Salesmen.Count} salesmen.";
        }
        catch (Exception ex)
        {
            // On failure the previously loaded list stays as it was.
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public void ToggleCreateMode()
    {
        IsCreateMode = !IsCreateMode;
        // Opening always starts a blank create form. Clearing EditingSalesmanId makes save create
        // rather than update.
        if (IsCreateMode)
        {
            EditingSalesmanId = null;
            FormTitle = "Add Field Salesman";
            NewName = string.Empty;
            NewCode = string.Empty;
            NewPhone = string.Empty;
            NewEmail = string.Empty;
        }
    }

    [RelayCommand]
    public void EditSelectedSalesman()
    {
        if (SelectedSalesman == null) return;

        EditingSalesmanId = SelectedSalesman.Id;
        NewName = SelectedSalesman.Name;
        // Optional values can be null and are shown as empty strings.
        NewCode = SelectedSalesman.Code ?? string.Empty;
        NewPhone = SelectedSalesman.PhoneNumber ?? string.Empty;
        NewEmail = SelectedSalesman.Email ?? string.Empty;
        // For example, selecting "Ann" gives the title "Edit Salesman - Ann".
        FormTitle = $"Edit Salesman - {SelectedSalesman.Name}";
        IsCreateMode = true;
    }

    [RelayCommand]
    public void CancelEdit()
    {
        // Only the mode, edit target and title are reset; the field values stay.
        IsCreateMode = false;
        EditingSalesmanId = null;
        FormTitle = "Add Field Salesman";
    }

    [RelayCommand]
    public async Task SaveSalesmanAsync()
    {
        var companyId = GetCompanyId();
        // A missing company also shows this message. A name of only spaces fails the check.
        if (companyId == Guid.Empty || string.IsNullOrWhiteSpace(NewName))
        {
            StatusMessage = "Name is required.";
            return;
        }

        IsLoading = true;
        try
        {
            if (EditingSalesmanId != null)
            {
                // Blank optional fields are sent as null and others are trimmed, so " 555 "
                // becomes "555" and "   " becomes null. The active flag is copied from the listed
                // salesman, or true if that salesman is not in the list.
                var command = new UpdateSalesmanCommand(
                    companyId,
                    EditingSalesmanId.Value,
                    NewName.Trim(),
                    string.IsNullOrWhiteSpace(NewCode) ? null : NewCode.Trim(),
                    string.IsNullOrWhiteSpace(NewPhone) ? null : NewPhone.Trim(),
                    string.IsNullOrWhiteSpace(NewEmail) ? null : NewEmail.Trim(),
                    Salesmen.FirstOrDefault(s => s.Id == EditingSalesmanId.Value)?.IsActive ?? true);

                var updated = await _client.Salesmen.UpdateAsync(companyId, EditingSalesmanId.Value, command, CancellationToken.None);

                // When no listed item has the returned id, IndexOf gets null and returns -1. The
                // list is then left unchanged, but the selection still moves to the returned item.
                var index = Salesmen.IndexOf(Salesmen.FirstOrDefault(s => s.Id == updated.Id)!);
                if (index >= 0) Salesmen[index] = updated;
                SelectedSalesman = updated;

                // The form closes only after the call succeeds, so a failed save keeps the typed
                // values open for retry.
                CancelEdit();
                StatusMessage = $"Updated salesman '{updated.Name}'.";
            }
            else
            {
                var command = new CreateSalesmanCommand(
                    companyId,
                    NewName.Trim(),
                    string.IsNullOrWhiteSpace(NewCode) ? null : NewCode.Trim(),
                    string.IsNullOrWhiteSpace(NewPhone) ? null : NewPhone.Trim(),
                    string.IsNullOrWhiteSpace(NewEmail) ? null : NewEmail.Trim());

                var created = await _client.Salesmen.CreateAsync(companyId, command, CancellationToken.None);
                // Appended at the end without re-sorting.
                Salesmen.Add(created);
                SelectedSalesman = created;

                CancelEdit();
                StatusMessage = $"Created salesman '{created.Name}'.";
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

    [RelayCommand]
    public async Task DeleteSalesmanAsync()
    {
        if (SelectedSalesman == null) return;

        var companyId = GetCompanyId();
        if (companyId == Guid.Empty) return;

        IsLoading = true;
        try
        {
            await _client.Salesmen.DeleteAsync(companyId, SelectedSalesman.Id, CancellationToken.None);
            // The row is removed locally only after the server call succeeds; on failure the row
            // and selection stay.
            Salesmen.Remove(SelectedSalesman);
            SelectedSalesman = null;
            // Closes any open form, including one editing the salesman just deleted.
            CancelEdit();
            StatusMessage = "Salesman deleted.";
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

    [RelayCommand]
    public void Back()
    {
        // Navigation happens directly, without checking HasUnsavedChanges.
        _mainViewModel.NavigateToAccountMaster();
    }
}
