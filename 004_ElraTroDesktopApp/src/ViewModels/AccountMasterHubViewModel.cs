/*
 * Turns each account-master menu choice into a navigation call on the main window view model, with
 * Back returning to the dashboard; the hub keeps no state of its own.
 */
namespace ElraTro.Desktop.App.ViewModels;

using CommunityToolkit.Mvvm.Input;

public partial class AccountMasterHubViewModel : ViewModelBase
{
    /// <summary>
    /// Shared navigation owner passed in by the constructor; every command goes through it.
    /// </summary>
    private readonly MainWindowViewModel _mainViewModel;

    public AccountMasterHubViewModel(MainWindowViewModel mainViewModel)
        => _mainViewModel = mainViewModel;

    /// <summary>
    /// The [RelayCommand] attribute generates a bindable command property per method, for example
    /// OpenLedgersCommand.
    /// </summary>
    [RelayCommand]
    public void OpenLedgers()        => _mainViewModel.NavigateToLedgers();

    [RelayCommand]
    public void OpenAccountGroups()  => _mainViewModel.NavigateToAccountGroups();

    [RelayCommand]
    public void OpenCostCentres()    => _mainViewModel.NavigateToCostCentres();

    [RelayCommand]
    public void OpenSalesmen()       => _mainViewModel.NavigateToSalesmen();

    [RelayCommand]
    public void OpenVehiclesDrivers() => _mainViewModel.NavigateToVehiclesDrivers();

    [RelayCommand]
    public void OpenRoutes()        => _mainViewModel.NavigateToRoutes();

    [RelayCommand]
    public void OpenContacts()      => _mainViewModel.NavigateToContacts();

    [RelayCommand]
    public void OpenVoucherTypes()   => _mainViewModel.NavigateToVoucherTypes();

    /// <summary>
    /// Always goes to the dashboard, however the hub was reached.
    /// </summary>
    [RelayCommand]
    public void Back() => _mainViewModel.NavigateToDashboard();
}
