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
        StatusMessage = "Loading…";
        // Fire-and-forget load: the constructor returns before contacts arrive, so the list starts
        // empty under "Loading…".
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        var rows = await _service.GetContactsAsync();
        Contacts.Clear();
        foreach (var c in rows) Contacts.Add(c);
        // An empty string clears "Loading…" once rows exist.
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
        // Fire-and-forget load; Categories stays empty and the status reads "Loading…" until it
        // completes.
        _ = LoadAsync();
    }

    /// <summary>
    /// Null means the form adds a new centre; a value means SaveCentreAsync updates that id.
    /// </summary>
    private int? centreEditingId;

    private async Task LoadAsync()
    {
        await LoadCategoriesAsync();
        // StatusMessage is cleared only after a successful load; a thrown error leaves "Loading…".
        StatusMessage = "";
    }

    private async Task LoadCategoriesAsync()
    {
        var cats = await _service.GetCategoriesAsync();
        Categories.Clear();
        foreach (var c in cats) Categories.Add(c);
    }
}
