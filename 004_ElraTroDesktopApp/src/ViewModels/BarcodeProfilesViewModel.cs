/*
 * Loads the active company's barcode label profiles into a bindable list and selects the default
 * one. It lets the user make the selected profile the default or delete it. Both actions reload
 * the list from the server afterwards, so the default flags shown match what is stored.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The company's saved barcode label profiles: the list, which one is the default, and removing one.
/// </summary>
public partial class BarcodeProfilesViewModel(IElraTroClient client, ISettingsStore settings) : ViewModelBase
{
    public string Title => "Barcode Label Profiles";

    public ObservableCollection<BarcodeProfileItem> Profiles { get; } = new();

    [ObservableProperty] private BarcodeProfileItem? _selectedProfile;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _errorMessage;

    /// <summary>
    /// A missing or null stored id yields Guid.Empty, which LoadAsync treats as nothing to load.
    /// </summary>
    private Guid CompanyId => settings.Get<Guid?>("ActiveCompanyId", null) ?? Guid.Empty;

    [RelayCommand]
    public async Task LoadAsync()
    {
        if (CompanyId == Guid.Empty) return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var profiles = await client.BarcodePrinting.GetLabelProfilesAsync(CompanyId);
            Profiles.Clear();
            foreach (var p in profiles)
                Profiles.Add(new BarcodeProfileItem(p.Id, p.Name, p.ConfigJson, p.IsDefault));
            // Prefers the profile flagged default, else the first one; on an empty list the
            // selection becomes null.
            SelectedProfile = Profiles.FirstOrDefault(p => p.IsDefault) ?? Profiles.FirstOrDefault();
        }
        catch (Exception ex)
        {
            ErrorMessage = "The label profiles could not be loaded: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task SetDefaultAsync()
    {
        // Both actions need a selection; with none they return without calling the server or
        // touching ErrorMessage.
        if (SelectedProfile is not { } profile) return;
        try
        {
            await client.BarcodePrinting.SetDefaultLabelProfileAsync(CompanyId, profile.Id, true);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            // Errors here show the raw exception text, without the prefix that LoadAsync adds.
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    public async Task DeleteAsync()
    {
        if (SelectedProfile is not { } profile) return;
        try
        {
            await client.BarcodePrinting.DeleteLabelProfileAsync(CompanyId, profile.Id);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }
}
