/*
 * Drives four screens through their view models against the embedded server from the shared
 * HostFixture. The screens are the price list matrix, trading profit and loss, deleting a day book
 * voucher under manager approval, and Data Secure without a licence. Helpers sign in through the
 * sign-in view model, create a fresh company per test and post a cash sale. The owner's default
 * password is replaced the first time sign-in prompts for it, and a static flag makes later
 * sign-ins use the new one.
 */
using BranoRel.Application.Features.Companies.Commands;
using BranoRel.Application.Features.Inventory.Commands;
using BranoRel.Application.Features.Users.Commands;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Reports;
using ElraTro.Desktop.Core.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace ElraTro.Desktop.App.Tests;

/// <summary>Price lists, Trading PL, Day Book's invoice-edit approval and Data Secure, through their view models and the embedded server.</summary>
public class BooksScreensTests(HostFixture fixture) : IClassFixture<HostFixture>
{
    private const string OwnerPassword = "OwnerBooks2026";
    private static readonly DateOnly SaleDate = new(2026, 5, 2); // the trial takes the 1st or 2nd of a month
    /// <summary>
    /// Static so the flag outlives the per-test instances xUnit creates; it has to stay in step
    /// with the owner password the server holds.
    /// </summary>
    private static bool _ownerChanged;

    /// <summary>The app's client and settings, signed in through the sign-in screen.</summary>
    private async Task<(IElraTroClient Client, ISettingsStore Settings)> SignInAsync(string user, string password)
    {
        // Each sign-in builds its own client container and a settings file in a new temp folder,
        // so sessions and the active company are not shared between users or tests.
        var client = new ServiceCollection().AddElraTroClient(o => o.BaseUrl = fixture.BaseUrl).BuildServiceProvider().GetRequiredService<IElraTroClient>();
        var settings = new LocalSettingsStore(Path.Combine(Directory.CreateTempSubdirectory("elratro-books-").FullName, "settings.json"));
        var login = new LoginViewModel(client, settings) { Email = user, Password = password };
        await login.LoginAsync();
        // If sign-in opened the password prompt, the new password is set and confirmed with the
        // same value, and the flag is raised so later calls sign in with it.
        if (login.IsPasswordPromptOpen)
        {
            login.NewPassword = login.ConfirmNewPassword = OwnerPassword;
            await login.ChangeDefaultPasswordAsync();
            _ownerChanged = true;
        }
        Assert.True(login.ErrorMessage is null, login.ErrorMessage);
        return (client, settings);
    }

    /// <summary>The owner signed in, with a new company open.</summary>
    private async Task<(IElraTroClient Client, ISettingsStore Settings, Guid CompanyId)> OwnerWithCompanyAsync()
    {
        var (client, settings) = await SignInAsync("owner", _ownerChanged ? OwnerPassword : DefaultCredentials.KnownDefaults[0]);
        // A random six-character suffix keeps company names apart across tests that share the
        // server; of the optional features, only GST is switched on.
        var company = await client.Companies.CreateAsync(new CreateCompanyCommand(
            "Books " + Guid.NewGuid().ToString("N")[..6], new DateOnly(2026, 4, 1), new DateOnly(2026, 4, 1),
            IsGstEnabled: true, IsTdsEnabled: false, IsTcsEnabled: false, IsPayrollEnabled: false,
            IsCostCentresEnabled: false, IsBatchTrackingEnabled: false, IsMultiCurrencyEnabled: false));
        // The company is put in settings rather than passed to the view models, which are built
        // from the client and settings alone.
        settings.Set("ActiveCompanyId", company.Id);
        return (client, settings, company.Id);
    }

    /// <summary>A cash sale of the amount on the Sales Account.</summary>
    private static async Task<Guid> CashSaleAsync(IElraTroClient client, Guid companyId, decimal amount)
    {
        // Relies on ledgers named Cash and Sales Account and on a voucher type of Sales category
        // existing in a new company; First throws if any of them is missing.
        var ledgers = (await client.Ledgers.GetAllAsync(companyId)).Items;
        var sales = (await client.VoucherTypes.GetAllAsync(companyId)).First(t => t.Category == VoucherCategory.Sales);
        var saved = await client.Vouchers.CreateAsync(companyId, new CreateVoucherCommand(
            companyId, sales.Id, SaleDate, "cash sale", null, null, Guid.NewGuid(),
            [
                new VoucherLineInput(ledgers.First(l => l.Name == "Cash").Id, BalanceType.Debit, amount, null),
                new VoucherLineInput(ledgers.First(l => l.Name == "Sales Account").Id, BalanceType.Credit, amount, null),
            ]));
        return saved.Id;
    }

    [Fact]
    public async Task A_slab_rate_typed_into_the_price_list_matrix_is_saved_and_read_back()
    {
        var (client, settings, companyId) = await OwnerWithCompanyAsync();
        var unit = (await client.Inventory.GetUnitsAsync(companyId)).First();
        await client.Inventory.CreateStockItemAsync(companyId, new CreateStockItemCommand(
            companyId, "Steel Bottle", unit.Id, 250m, 180m, 0m, 0m, "7323", 18m));

        var vm = new PriceListMatrixViewModel(client, settings);
        await vm.InitializeAsync();
        Assert.Null(vm.ErrorMessage);
        var row = Assert.Single(vm.Rows);
        vm.NewSlabName = "Dealer";
        vm.AddSlab();
        // Cells[^1] is the column that AddSlab just appended to the row.
        row.Cells[^1].Rate = 199.5m;
        vm.ListName = "Dealer Rates";
        await vm.SaveMatrixAsync();
        Assert.Null(vm.ErrorMessage);

        var again = new PriceListMatrixViewModel(client, settings);
        await again.InitializeAsync();
        Assert.Equal("Dealer Rates", again.ListName);
        // The slab is found by name after the reload, so the check holds whatever column order the
        // reload gives.
        var dealer = again.Slabs.IndexOf("Dealer");
        Assert.Equal(199.5m, Assert.Single(again.Rows).Cells[dealer].Rate);
    }

    [Fact]
    public async Task The_trading_pl_of_a_period_shows_its_sales_and_profit()
    {
        var (client, settings, companyId) = await OwnerWithCompanyAsync();
        // With one cash sale of 1250 and nothing else in the new company, sales, gross profit and
        // net profit must all equal 1250.
        await CashSaleAsync(client, companyId, 1250m);

        var vm = new TradingPlViewModel(client, settings, new ReportExportService());
        await vm.InitializeAsync(new DateOnly(2026, 4, 1), new DateOnly(2026, 9, 30));
        Assert.Null(vm.ErrorMessage);
        Assert.True(vm.HasData);
        Assert.Equal(1250m, vm.Sales);
        Assert.Equal(1250m, vm.GrossProfit);
        Assert.Equal(1250m, vm.NetProfit);
    }

    [Fact]
    public async Task A_clerk_deletes_a_saved_invoice_in_the_day_book_once_the_manager_approves()
    {
        var (owner, _, companyId) = await OwnerWithCompanyAsync();
        var saleId = await CashSaleAsync(owner, companyId, 800m);
        // The owner sets ManagerPasswordOrOtp before the clerk signs in, so the clerk's delete has
        // to wait for approval.
        await owner.Vouchers.SetInvoiceEditPolicyAsync(companyId, InvoiceEditApprovalMode.ManagerPasswordOrOtp);
        // The clerk role gets view, create and delete on vouchers. A second manager made from the
        // Administrator role gives the approval list two managers.
        var role = await owner.Administration.CreateRoleAsync(new("Counter Clerk", "billing", ["Vouchers.View", "Vouchers.Create", "Vouchers.Delete"]));
        await owner.Administration.CreateUserAsync(new CreateUserCommand("Counter Clerk", "clerk@example.com", "ClerkPass2026", [role.Id], [companyId]));
        var admin = (await owner.Administration.GetRolesAsync()).First(r => r.Name == "Administrator");
        await owner.Administration.CreateUserAsync(new CreateUserCommand("Store Head", "head@example.com", "HeadPass2026", [admin.Id], [companyId], "9876543210"));

        var (client, settings) = await SignInAsync("clerk@example.com", "ClerkPass2026");
        settings.Set("ActiveCompanyId", companyId);
        var dayBook = new DayBookViewModel(client, settings);
        // Both ends of the range are the sale date, so the day book loads only that day.
        dayBook.FromDate = dayBook.ToDate = new DateTimeOffset(SaleDate.ToDateTime(TimeOnly.MinValue));
        await dayBook.LoadVouchersAsync();
        dayBook.SelectedVoucher = Assert.Single(dayBook.Vouchers, v => v.Id == saleId);
        // The delete task is not awaited yet, because it stays pending while the approval dialog
        // is open; the loop polls up to 100 times at 50 ms for the dialog.
        var deleting = dayBook.DeleteVoucherAsync();

        var approval = dayBook.EditApproval;
        for (var i = 0; i < 100 && !approval.IsOpen; i++) await Task.Delay(50);
        Assert.True(dayBook.IsEditApprovalOpen);
        Assert.True(approval.CanUsePassword && approval.CanUseOtp);
        Assert.Equal(["Owner", "Store Head"], approval.Managers.Select(m => m.FullName));
        Assert.Equal("Store Head", approval.SelectedManager?.FullName);
        // With no messaging account set up, sending fails and OtpSent stays false, so verifying
        // any code afterwards reports it as expired or never sent.
        await approval.SendOtpAsync();
        Assert.StartsWith("The code could not be sent: No SMS or WhatsApp account is set up", approval.Message);
        Assert.False(approval.OtpSent);
        approval.Otp = "123456";
        await approval.VerifyOtpAsync();
        Assert.StartsWith("The code has expired or was never sent", approval.Message);

        // The owner's password approval completes the pending delete; the dialog then closes and
        // the sale is gone from the list.
        approval.ManagerLogin = "owner@branorel.local";
        approval.ManagerPassword = OwnerPassword;
        await approval.ApproveWithPasswordAsync();
        await deleting;
        Assert.False(approval.IsOpen);
        Assert.Null(dayBook.ErrorMessage);
        Assert.DoesNotContain(dayBook.Vouchers, v => v.Id == saleId);
    }

    [Fact]
    public async Task Data_secure_opens_for_the_owner_on_the_server_pc_and_backs_up_nothing_without_a_licence()
    {
        var (client, settings, _) = await OwnerWithCompanyAsync();
        var vm = new DataSecureViewModel(client, settings, fixture.Host);
        Assert.True(vm.CanUse);
        Assert.Null(vm.NotAvailableText);

        // Without a licence, loading reports the activation error. A mismatched passphrase pair is
        // refused, and backing up before Data Secure is turned on is refused too, so no key is
        // kept here.
        await vm.LoadAsync();
        Assert.Equal("ElraTro is not activated on this computer. Data Secure needs an activated licence.", vm.ErrorMessage);
        vm.Passphrase = "secret-passphrase";
        vm.ConfirmPassphrase = "another-passphrase";
        await vm.TurnOnAsync();
        Assert.Equal("The two passphrases are not the same.", vm.ErrorMessage);
        await vm.BackupNowAsync();
        Assert.Equal("Turn Data Secure on first.", vm.ErrorMessage);
        Assert.False(vm.HasKeyHere);
    }
}
