/*
 * Two window view models, each holding its own service, that start loading their list in the
 * constructor without awaiting it and reload the whole list after every successful add, update or
 * delete. Saves and deletes run inside RunAsync with a success text, and deletes ask Confirm
 * first. The cost-centre form switches between create and update through centreEditingId:
 * EditSelectedCentre sets it, and CancelEdit clears it after each save. Plain form properties
 * raise OnPropertyChanged by hand whenever code resets them.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BranoRel.Application.Features.CostCentres;
using BranoRel.Application.Features.CostCentres.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Standalone Contacts window: add, edit and delete contacts.
/// </summary>
public partial class ContactsViewModel : ViewModelBase
{
    private readonly ContactService _service;

    public ContactsViewModel(ContactService service)
    {
        _service = service;
        // The placeholder stays until LoadAsync finishes, which blanks it or shows the empty-list
        // text.
        StatusMessage = "Loading…";
        _ = LoadAsync();
    }

    /// <summary>
    /// Get-only and refilled in place by LoadAsync, so bindings keep the same collection instance.
    /// </summary>
    public ObservableCollection<ContactDto> Contacts { get; } = new();

    /// <summary>
    /// These are plain auto-properties, so code that clears them must raise OnPropertyChanged
    /// itself, as SaveContactAsync does.
    /// </summary>
    public string? NewPhone { get; set; }
    public string? NewEmail { get; set; }
    public string? NewNotes { get; set; }

    [RelayCommand]
    private async Task SaveContactAsync() => await RunAsync(async () =>
    {
        // At least one of phone or e-mail must have text; otherwise the throw stops the save
        // before the service is called.
        if (string.IsNullOrWhiteSpace(NewPhone) && string.IsNullOrWhiteSpace(NewEmail))
            throw new InvalidOperationException("Enter a phone number or an e-mail address.");
        await _service.AddContactAsync(NewPhone!, NewEmail, NewNotes);
        // The fields are cleared only after the add has completed.
        NewPhone = NewEmail = NewNotes = null;
        OnPropertyChanged(nameof(NewPhone));
        OnPropertyChanged(nameof(NewEmail));
        OnPropertyChanged(nameof(NewNotes));
        await LoadAsync();
    }, "Contact saved.");

    [RelayCommand]
    private void EditSelectedContact()
    {
        if (SelectedContact == null) return;
        // Only a status line is shown; no contact data is changed.
        StatusMessage = $"Editing '{SelectedContact.Id}'. (Full contact editing is being ported.)";
    }

    [RelayCommand]
    private async Task DeleteContactAsync()
    {
        if (SelectedContact == null) return;
        // Declining the prompt returns with nothing deleted.
        if (!await Confirm($"Permanently delete '{SelectedContact.Id}'?", "Delete contact")) return;
        await RunAsync(async () =>
        {
            await _service.DeleteContactAsync(SelectedContact.Id);
            await LoadAsync();
        }, "Contact deleted.");
    }

    /// <summary>
    /// Clearing the selection also makes Edit and Delete do nothing until a row is picked again.
    /// </summary>
    [RelayCommand]
    private void CancelEdit() => SelectedContact = null;

    private async Task LoadAsync()
    {
        var rows = await _service.GetContactsAsync();
        Contacts.Clear();
        foreach (var c in rows) Contacts.Add(c);
        // Blank status means rows were found; for example, zero rows shows "No contacts found."
        StatusMessage = Contacts.Count == 0 ? "No contacts found." : "";
    }
}

/// <summary>
/// Cost Centres &amp; Categories window: the category list with inline
/// Add/Edit/Delete.
/// </summary>
public partial class CostCentresViewModel : ViewModelBase
{
    private readonly CostCenterManagementService _service;

    public CostCentresViewModel(CostCenterManagementService service)
    {
        _service = service;
        StatusMessage = "Loading…";
        _ = LoadAsync();
    }

    public ObservableCollection<CostCategoryDto> Categories { get; set; } = new();

    [ObservableProperty]
    private CostCategoryDto? selectedCategory;

    public string? NewCategoryName { get; set; }

    [RelayCommand]
    private async Task CreateCategoryAsync() => await RunAsync(async () =>
    {
        if (string.IsNullOrWhiteSpace(NewCategoryName)) throw new InvalidOperationException("Enter a name.");
        await _service.CreateCategoryAsync(NewCategoryName!);
        NewCategoryName = null;
        OnPropertyChanged(nameof(NewCategoryName));
        await LoadCategoriesAsync();
    }, "Category saved.");

    [ObservableProperty]
    private string centreFormTitle = "Add Centre";

    /// <summary>
    /// Null means SaveCentreAsync creates a new record; a value means it updates the record with
    /// that id.
    /// </summary>
    private int? centreEditingId;

    public string? NewCentreName { get; set; }
    public bool IsEditMode { get; set; }

    [RelayCommand]
    private async Task SaveCentreAsync() => await RunAsync(async () =>
    {
        if (string.IsNullOrWhiteSpace(NewCentreName)) throw new InvalidOperationException("Enter a name.");
        var dto = new CreateCostCentreDto { Name = NewCentreName!, CategoryId = 0 };
        // The same dto is used for both paths; only the service call differs.
        if (centreEditingId == null)
            await _service.CreateCentreAsync(dto);
        else
            await _service.UpdateCentreAsync(centreEditingId.Value, dto);
        // Returns the form to "Add Centre" mode and clears the name after a successful save.
        CancelEdit();
        await LoadCategoriesAsync();
    }, "Cost centre saved.");

    [RelayCommand]
    private void EditSelectedCentre()
    {
        if (SelectedCategory == null) return;
        centreEditingId = SelectedCategory.Id;  // editing the category's name
        IsEditMode = true;
        CentreFormTitle = $"Edit '{SelectedCategory.Name}'";
        NewCentreName = SelectedCategory.Name;
        OnPropertyChanged(nameof(NewCentreName));
        OnPropertyChanged(nameof(IsEditMode));
    }

    [RelayCommand]
    private async Task DeleteCentreAsync()
    {
        if (SelectedCategory == null) return;
        // The prompt text warns that the category's centres become unassigned; declining deletes
        // nothing.
        if (!await Confirm($"Delete the category '{SelectedCategory.Name}'? Its centres will be unassigned.", "Delete category")) return;
        await RunAsync(async () =>
        {
            await _service.DeleteCategoryAsync(SelectedCategory.Id);
            await LoadCategoriesAsync();
        }, "Category deleted.");
    }

    [RelayCommand]
    private void CancelEdit()
    {
        // Resets every piece of edit state together, so the next save goes down the create path.
        centreEditingId = null;
        IsEditMode = false;
        CentreFormTitle = "Add Centre";
        NewCentreName = null;
        OnPropertyChanged(nameof(NewCentreName));
        OnPropertyChanged(nameof(IsEditMode));
    }

    private async Task LoadAsync()
    {
        await LoadCategoriesAsync();
        // Clears "Loading…" only after the categories have arrived.
        StatusMessage = "";
    }

    private async Task LoadCategoriesAsync()
    {
        var cats = await _service.GetCategoriesAsync();
        Categories.Clear();
        foreach (var c in cats) Categories.Add(c);
    }
}
