/*
 * Runs the real client against the shared HostFixture host to check how request bodies bind and
 * how domain refusals come back over HTTP. Each test signs in as the owner with the first known
 * default password and creates its own company, so tests in the class work on separate data. The
 * cases are an item invoice whose line has a null narration, the purchase-rate alert setting, and
 * a GST rate above 100%.
 */
using System.Net;
using BranoRel.Application.Features.Companies.Commands;
using BranoRel.Application.Features.Inventory.Commands;
using BranoRel.Application.Features.Inventory.GstRates;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;

namespace ElraTro.Desktop.Host.Tests;

/// <summary>How the API binds what the client posts and answers the domain's own refusals.</summary>
public class ApiMappingTests(HostFixture fixture) : IClassFixture<HostFixture>
{
    private async Task<(IElraTroClient Client, Guid CompanyId)> OwnerWithCompanyAsync()
    {
        var (client, _) = fixture.NewClient();
        await client.Auth.LoginAsync("owner", DefaultCredentials.KnownDefaults[0]);
        // The company name gets six hex characters from a new GUID so that companies made by
        // repeated calls on the same host get distinct names.
        var created = await client.Companies.CreateAsync(new CreateCompanyCommand(
            "Mapping Traders " + Guid.NewGuid().ToString("N")[..6], new DateOnly(2025, 4, 1), new DateOnly(2025, 4, 1),
            IsGstEnabled: true, IsTdsEnabled: false, IsTcsEnabled: false, IsPayrollEnabled: false,
            IsCostCentresEnabled: false, IsBatchTrackingEnabled: false, IsMultiCurrencyEnabled: false));
        return (client, created.Id);
    }

    [Fact]
    public async Task An_item_invoice_whose_lines_carry_no_narration_is_saved()
    {
        var (client, companyId) = await OwnerWithCompanyAsync();
        // The unit, ledgers and Sales voucher type are ones the newly created company already has.
        var unit = (await client.Inventory.GetUnitsAsync(companyId)).First();
        var item = await client.Inventory.CreateStockItemAsync(companyId,
            new CreateStockItemCommand(companyId, "Table Lamp", unit.Id, 250m, 200m, 0m, 0m, "9405", null));
        var ledgers = (await client.Ledgers.GetAllAsync(companyId)).Items;
        var sales = Assert.Single(await client.VoucherTypes.GetAllAsync(companyId), t => t.Name == "Sales");

        // Cash is debited and Sales Account credited with 500, which matches the item line of 2 ×
        // 250. The item line's narration is sent as null, and the API is expected to bind it and
        // save the voucher.
        var saved = await client.Vouchers.CreateAsync(companyId, new CreateVoucherCommand(
            companyId, sales.Id, new DateOnly(2025, 5, 2), null, null, null, Guid.NewGuid(),
            [
                new VoucherLineInput(ledgers.Single(l => l.Name == "Cash").Id, BalanceType.Debit, 500m, null),
                new VoucherLineInput(ledgers.Single(l => l.Name == "Sales Account").Id, BalanceType.Credit, 500m, null),
            ],
            [new VoucherItemLineInput(item.Id, 2, 250m, 500m, null!, IsInward: false)]));

        Assert.Equal(500m, saved.DebitTotal);
        Assert.Single(saved.ItemLines);
    }

    [Fact]
    public async Task The_purchase_rate_alert_is_saved_and_read_back()
    {
        var (client, companyId) = await OwnerWithCompanyAsync();

        var saved = await client.Inventory.SetPurchaseRateAlertAsync(companyId, true, 12.5m);
        var read = await client.Inventory.GetPurchaseRateAlertAsync(companyId);

        Assert.Equal((true, 12.5m), (saved.Enabled, saved.Percent));
        Assert.Equal((true, 12.5m), (read.Enabled, read.Percent));
    }

    [Fact]
    public async Task A_gst_rate_above_100_percent_is_refused_with_its_reason()
    {
        var (client, companyId) = await OwnerWithCompanyAsync();

        // The rate of 150% comes back as 400 Bad Request. The domain's own message reaches the
        // ApiException text.
        var ex = await Assert.ThrowsAsync<ApiException>(() =>
            client.Inventory.SaveGstRateAsync(companyId, new SaveGstTaxRateCommand(companyId, null, 150m, "Wrong", true)));

        Assert.Equal(HttpStatusCode.BadRequest, ex.StatusCode);
        Assert.Contains("A GST rate is between 0 and 100%.", ex.Message);
    }
}
