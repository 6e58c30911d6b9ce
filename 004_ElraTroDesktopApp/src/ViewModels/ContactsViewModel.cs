/*
 * Drives a contacts screen for the active company. It loads the list through the client API with
 * the current search term, and it uses one form for both adding and editing. IsCreateMode shows
 * that form, and a null or set EditingContactId chooses between create and update. Saves and
 * deletes change the local Contacts collection in place instead of reloading it. The company id is
 * read from settings on every call. The unsaved-changes check and the Escape key both close the
 * form through CancelEdit.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Contacts.Commands;
using BranoRel.Application.Features.Contacts.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

public partial class ContactsViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    private readonly MainWindowViewModel _mainViewModel;
    private readonly FormChangeTracker _changes;
    /// <summary>
    /// Holds the DTO captured when editing starts, so that its LinkedLedgerId and OptInMarketing,
    /// which have no form fields, are sent back in the update.
    /// </summary>
    private ContactDto? _editingContact;

    public ContactsViewModel(IElraTroClient client, ISettingsStore settings, MainWindowViewModel mainViewModel)
    {
        _changes = FormChangeTracker.Watch(this, nameof(IsCreateMode), new[] { "New" });
        _client = client;
        _settings = settings;
        _mainViewModel = mainViewModel;
    }
    
    /// <summary>
    /// Changes count only while the form is open. With the form closed, the tracker's state is
    /// ignored.
    /// </summary>
    public bool HasUnsavedChanges => IsCreateMode && _changes.IsChanged;
    public void DiscardChanges() => CancelEdit();

    /// <summary>
    /// Escape with no modifiers closes an open form and returns true to mark the key handled. Any
    /// other key, or Escape while the form is closed, returns false.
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
    
    private Guid GetCompanyId()
    {
        // A missing setting becomes Guid.Empty, which the commands below treat as no company
        // selected.
        return _settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty;
    }

    [ObservableProperty]
    private ObservableCollection<ContactDto> _contacts = new();

    [ObservableProperty]
    private ContactDto? _selectedContact;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _searchTerm = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _isCreateMode;

    [ObservableProperty]
    private Guid? _editingContactId;

    [ObservableProperty]
    private string _formTitle = "Add Contact";

    [ObservableProperty]
    private string _newName = string.Empty;

    [ObservableProperty]
    private string _newPhone = string.Empty;

    [ObservableProperty]
    private string _newEmail = string.Empty;

    [ObservableProperty]
    private string _newNotes = string.Empty;

    [RelayCommand]
    public async Task LoadContactsAsync()
    {
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty) return;

        IsLoading = true;
        StatusMessage = "Loading contacts...";
        try
        {
            // The current SearchTerm is sent with the request, so the list reflects the term as it
            // was at load time.
            var list = await _client.Contacts.GetAllAsync(companyId, SearchTerm);
            // Replacing the whole collection raises a single property change instead of one
            // notification per added item.
            Contacts = new ObservableCollection<ContactDto>(list);
            StatusMessage = $"Loaded {Contacts.Count} contacts.";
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

    [RelayCommand]
    public void ToggleCreateMode()
    {
        // Only opening the form clears the fields and EditingContactId. Closing it this way keeps
        // the typed values, which the next open then wipes.
        IsCreateMode = !IsCreateMode;
        if (IsCreateMode)
        {
            EditingContactId = null;
            FormTitle = "Add Contact";
            NewName = string.Empty;
            NewPhone = string.Empty;
            NewEmail = string.Empty;
            NewNotes = string.Empty;
        }
    }

    [RelayCommand]
    public void EditSelectedContact()
    {
        if (SelectedContact == null) return;
        _editingContact = SelectedContact;
        EditingContactId = SelectedContact.Id;
        NewName = SelectedContact.Name;
        NewPhone = SelectedContact.PhoneNumber ?? string.Empty;
        NewEmail = SelectedContact.Email ?? string.Empty;
        NewNotes = SelectedContact.Notes ?? string.Empty;
        FormTitle = $"Edit Contact - {SelectedContact.Name}";
        // Sets the flag directly instead of toggling it, so the form stays open if it was already
        // showing another contact.
        IsCreateMode = true;
    }

    [RelayCommand]
    public void CancelEdit()
    {
        // Leaves the New* field values in place. ToggleCreateMode clears them the next time the
        // form opens.
        IsCreateMode = false;
        EditingContactId = null;
        FormTitle = "Add Contact";
    }

    [RelayCommand]
    public async Task SaveContactAsync()
    {
        var companyId = GetCompanyId();
        // A missing company and a blank name both end here with the same message.
        if (companyId == Guid.Empty || string.IsNullOrWhiteSpace(NewName))
        {
            StatusMessage = "Name is required.";
            return;
        }

        IsLoading = true;
        try
        {
            if (EditingContactId != null)
            {
                var command = new UpdateContactCommand(
                    companyId,
                    EditingContactId.Value,
                    NewName.Trim(),
                    string.IsNullOrWhiteSpace(NewPhone) ? null : NewPhone.Trim(),
                    string.IsNullOrWhiteSpace(NewEmail) ? null : NewEmail.Trim(),
                    string.IsNullOrWhiteSpace(NewNotes) ? null : NewNotes.Trim(),
                    LinkedLedgerId: _editingContact?.LinkedLedgerId,
                    OptInMarketing: _editingContact?.OptInMarketing ?? true
                );

                var updated = await _client.Contacts.UpdateAsync(companyId, EditingContactId.Value, command);
                // When no local copy has the id, FirstOrDefault yields null and IndexOf returns
                // -1. The list is then left unchanged, but the selection still moves to the
                // updated contact.
                var index = Contacts.IndexOf(Contacts.FirstOrDefault(c => c.Id == updated.Id)!);
                if (index >= 0)
                {
                    Contacts[index] = updated;
                }
                SelectedContact = updated;
                CancelEdit();
                StatusMessage = $"Updated contact '{updated.Name}'.";
            }
            else
            {
                // A new contact always starts with no linked ledger and opted into marketing.
                var command = new CreateContactCommand(
                    companyId,
                    NewName.Trim(),
                    string.IsNullOrWhiteSpace(NewPhone) ? null : NewPhone.Trim(),
                    string.IsNullOrWhiteSpace(NewEmail) ? null : NewEmail.Trim(),
                    string.IsNullOrWhiteSpace(NewNotes) ? null : NewNotes.Trim(),
                    LinkedLedgerId: null,
                    OptInMarketing: true
                );

                var created = await _client.Contacts.CreateAsync(companyId, command);
                // The new contact is appended at the end, whatever the current search term or
                // order.
                Contacts.Add(created);
                SelectedContact = created;
                CancelEdit();
                StatusMessage = $"Created contact '{created.Name}'.";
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
    public async Task DeleteContactAsync()
    {
        if (SelectedContact == null) return;
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty) return;

        IsLoading = true;
        try
        {
            // The server delete runs first. The local removal happens only if it completes without
            // throwing, so a failure leaves the list and selection intact.
            await _client.Contacts.DeleteAsync(companyId, SelectedContact.Id);
            Contacts.Remove(SelectedContact);
            SelectedContact = null;
            CancelEdit();
            StatusMessage = "Contact deleted.";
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
        _mainViewModel.NavigateToAccountMaster();
    }
}
