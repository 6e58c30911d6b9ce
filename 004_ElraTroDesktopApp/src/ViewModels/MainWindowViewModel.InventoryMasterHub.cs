/*
 * Backs an inventory masters hub screen whose commands each forward to a navigation method on the
 * main window view model given at construction, so that view model alone switches screens. Back
 * returns to the dashboard. The two records describe command-dictionary and shortcut entries.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Core;
using BranoRel.Shared;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>一个命令辞典条目。</summary>
public record GatewayAction(string Key, string Label, string Description, string Group, string Shortcut, ICommand Command);

/// <summary>一个快捷键条目。</summary>
public record ShortcutInfo(string Gesture, string Action);

public partial class InventoryMasterHubViewModel : ViewModelBase
{
    /// <summary>
    /// Shared main view model that performs every screen change made from this hub.
    /// </summary>
    private readonly MainWindowViewModel _mainViewModel;

    public InventoryMasterHubViewModel(MainWindowViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel;
    }

    /// <summary>
    /// The toolkit generates an OpenStockItemsCommand property from this method for the view to
    /// bind.
    /// </summary>
    [RelayCommand]
    public void OpenStockItems()
    {
        _mainViewModel.NavigateToStockItems();
    }

    [RelayCommand]
    public void OpenUnits()
    {
        _mainViewModel.NavigateToUnits();
    }

    [RelayCommand]
    public void OpenGstRates()
    {
        _mainViewModel.NavigateToGstRates();
    }

    [RelayCommand]
    public void OpenItemGroups()
    {
        _mainViewModel.NavigateToItemGroups();
    }

    [RelayCommand]
    public void OpenStockCategories()
    {
        _mainViewModel.NavigateToStockCategories();
    }

    [RelayCommand]
    public void OpenPriceLists()
    {
        _mainViewModel.NavigateToPriceLists();
    }

    /// <summary>
    /// Goes to the dashboard rather than to whichever screen was open before.
    /// </summary>
    [RelayCommand]
    public void Back()
    {
        _mainViewModel.NavigateToDashboard();
    }
}
