/*
 * Tests of the master screens' footer and form actions, run against one embedded server shared by
 * the test class through OpenCompanyFixture. The fixture starts the host and builds a client aimed
 * at its base URL. It then signs in as the owner with the first known default password, changes
 * that password, creates a company and stores its id under ActiveCompanyId. Each test builds a
 * view model directly with that client and settings and calls its load, save and delete members
 * without drawing a view.
 */
using Avalonia.Headless.XUnit;
using BranoRel.Application.Features.Companies.Commands;
using BranoRel.Shared.Constants;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace ElraTro.Desktop.App.Tests;

/// <summary>The owner signed in on the embedded server, with one company open, as the screens find it.</summary>
public sealed class OpenCompanyFixture : IAsyncLifetime
{
    /// <summary>
    /// Owned by this fixture. Disposing the fixture disposes the host.
    /// </summary>
    private readonly HostFixture _host = new();

    public IElraTroClient Client { get; private set; } = null!;
    public ISettingsStore Settings { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        await _host.InitializeAsync();
        Client = new ServiceCollection().AddElraTroClient(o => o.BaseUrl = _host.BaseUrl).BuildServiceProvider()
            .GetRequiredService<IElraTroClient>();
        // Settings go to a fresh temporary subdirectory, so each fixture has its own settings
        // file.
        Settings = new LocalSettingsStore(Path.Combine(Directory.CreateTempSubdirectory("elratro-masters-").FullName, "settings.json"));
        var login = new LoginViewModel(Client, Settings) { Email = "owner", Password = DefaultCredentials.KnownDefaults[0] };
        await login.LoginAsync();
        // ChangeDefaultPasswordAsync reads the new password from these two fields, set here to the
        // same value.
        login.NewPassword = login.ConfirmNewPassword = "OwnerTest2026";
        await login.ChangeDefaultPasswordAsync();
        // The financial year starts on 1 April. It is this year's if the month is April or later,
        // otherwise last year's. For example, a February run gives April of the previous year.
        var year = new DateOnly(DateTime.Today.Month >= 4 ? DateTime.Today.Year : DateTime.Today.Year - 1, 4, 1);
        var company = await Client.Companies.CreateAsync(new CreateCompanyCommand(
            "Footer Traders", year, year, true, false, false, false, false, false, false));
        Settings.Set("ActiveCompanyId", company.Id);
    }

    public Task DisposeAsync() => _host.DisposeAsync();
}

/// <summary>
/// All tests here share one fixture, so items made by one test stay on the server. Each test
/// therefore works on names of its own.
/// </summary>
public class MasterFooterTests(OpenCompanyFixture company) : IClassFixture<OpenCompanyFixture>
{
    private static MainWindowViewModel Shell => App.Services!.GetRequiredService<MainWindowViewModel>();

    [AvaloniaFact]
    public async Task Two_ticked_stock_items_are_deleted_by_the_footer_button()
    {
        var vm = new StockItemsViewModel(company.Client, company.Settings, Shell);
        await vm.LoadStockItemsAsync();
        // Each item goes through the form path: create mode, name, first unit, HSN code, then
        // save.
        foreach (var name in new[] { "Tick One", "Tick Two" })
        {
            vm.ToggleCreateMode();
            vm.NewName = name;
            vm.SelectedUnit = vm.Units.First();
            vm.NewHsnCode = "7323";
            await vm.SaveStockItemAsync();
        }
        await vm.LoadStockItemsAsync();
        // Only rows named with the "Tick " prefix are ticked, so items from other tests stay out
        // of the delete.
        foreach (var row in vm.StockItemRows.Where(r => r.Name.StartsWith("Tick "))) row.IsChecked = true;
        // The footer caption counts the ticked rows, here two.
        Assert.Equal("Delete 2 Items", vm.DeleteButtonText);

        await vm.DeleteSelectedItemCommand.ExecuteAsync(null);

        Assert.Equal("2 stock item(s) deleted.", vm.StatusMessage);
        await vm.LoadStockItemsAsync();
        Assert.DoesNotContain(vm.StockItemRows, r => r.Name.StartsWith("Tick "));
    }

    [AvaloniaFact]
    public async Task An_unticked_active_box_on_a_stock_item_row_is_saved()
    {
        var vm = new StockItemsViewModel(company.Client, company.Settings, Shell);
        await vm.LoadStockItemsAsync();
        vm.ToggleCreateMode();
        vm.NewName = "Idle Kettle";
        vm.SelectedUnit = vm.Units.First();
        vm.NewHsnCode = "7323";
        await vm.SaveStockItemAsync();
        await vm.LoadStockItemsAsync();
        var row = vm.StockItemRows.Single(r => r.Name == "Idle Kettle");
        Assert.True(row.IsActive);

        row.IsActive = false;
        // Saved from the row itself. IsDirty being false afterwards shows the row treated the
        // change as saved, and the reload confirms the server kept it.
        await row.SaveAsync();

        Assert.False(row.IsDirty);
        await vm.LoadStockItemsAsync();
        Assert.False(vm.StockItemRows.Single(r => r.Name == "Idle Kettle").IsActive);
    }

    [AvaloniaFact]
    public async Task The_selected_ledger_is_deleted_by_the_footer_button()
    {
        var vm = new LedgersViewModel(company.Client, company.Settings, Shell);
        await vm.LoadLedgersAsync();
        vm.ToggleCreateMode();
        vm.NewName = "Gone Stores";
        vm.SelectedGroup = vm.Groups.First(g => g.Name == "Sundry Debtors");
        await vm.SaveLedgerAsync();
        await vm.LoadLedgersAsync();
        vm.SelectedLedger = vm.Ledgers.Single(l => l.Name == "Gone Stores");
        // The selected ledger is also marked as picked, which the footer delete command acts on.
        vm.SetPicked([vm.SelectedLedger]);

        await vm.DeleteSelectedLedgerCommand.ExecuteAsync(null);

        // The reload below confirms the ledger left the list.
        Assert.Equal("Ledger deleted / moved to Recycle Bin.", vm.StatusMessage);
        await vm.LoadLedgersAsync();
        Assert.DoesNotContain(vm.Ledgers, l => l.Name == "Gone Stores");
    }

    [AvaloniaFact]
    public async Task A_dispatch_location_is_saved_by_its_form()
    {
        var vm = new DealerLocationsViewModel(company.Client, company.Settings);
        await vm.LoadAsync();
        vm.NewLocation();
        vm.LocationName = "Main Depot";
        // Latitude and longitude are typed as one comma-separated string. The saved record holds
        // them as two decimals.
        vm.LocationGps = "12.971599, 77.594563";

        await vm.SaveLocationCommand.ExecuteAsync(null);

        Assert.Null(vm.ErrorMessage);
        Assert.False(vm.IsLocationFormOpen);
        // Assert.Single holds because no other test here adds a location.
        var saved = Assert.Single(vm.Locations);
        // Kind was never set on the form, yet the saved location is expected to be a Depot.
        Assert.Equal(("Main Depot", "Depot", 12.971599m, 77.594563m), (saved.Name, saved.Kind, saved.Latitude, saved.Longitude));
    }
}
