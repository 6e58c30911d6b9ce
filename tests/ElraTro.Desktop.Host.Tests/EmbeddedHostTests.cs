/*
 * Runs the embedded server end to end over HTTP. HostFixture gives it a uniquely named PostgreSQL
 * database, starts EmbeddedHostManager on it, and hands out clients wired up through
 * AddElraTroClient. xUnit builds one HostFixture per test class, so every test shares that server
 * and database. For that reason the tests give their companies distinct names rather than
 * expecting an empty list. Each test signs in as "owner", then drives the auth, company, report,
 * Tally sync, ledger, voucher type and voucher APIs. DisposeAsync stops the server before dropping
 * the database.
 */
using System.Net;
using BranoRel.Application.Features.Companies.Commands;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Host;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace ElraTro.Desktop.Host.Tests;

/// <summary>
/// The embedded server as the desktop app starts it, on a fresh PostgreSQL database of its own
/// (ELRATRO_PG_CONNECTION names the server; the database name is made unique per run and dropped at the end).
/// </summary>
public sealed class HostFixture : IAsyncLifetime
{
    /// <summary>
    /// The server connection as read from the environment or the default; it still names the base
    /// database, so DisposeAsync can reconnect with it once the test database is in use by nobody.
    /// </summary>
    private string _baseConnection = "";
    private string _database = "";

    public EmbeddedHostManager Host { get; } = new();
    public string BaseUrl { get; private set; } = "";

    public async Task InitializeAsync()
    {
        _baseConnection = Environment.GetEnvironmentVariable("ELRATRO_PG_CONNECTION")
            ?? "Host=127.0.0.1;Port=5432;Database=elratro;Username=elratro;Password=elratro";
        var builder = new NpgsqlConnectionStringBuilder(_baseConnection);
        // "N" formats the Guid as 32 hex digits and the first 12 are kept, e.g.
        // "elratro_test_3f2a9c0b1d4e"; the chained assignment puts the same name in the builder
        // and in _database.
        _database = builder.Database = "elratro_test_" + Guid.NewGuid().ToString("N")[..12];
        // Writes the resolved base connection back, so later readers of the variable in this
        // process see the same server even when it came from the default.
        Environment.SetEnvironmentVariable("ELRATRO_PG_CONNECTION", _baseConnection);
        // Port 0 goes in with the per-run connection string; the returned URL is what every client
        // from NewClient is pointed at.
        BaseUrl = await Host.StartAsync(0, builder.ConnectionString);
    }

    public async Task DisposeAsync()
    {
        // The host goes first so its own connections to the test database are closed before the
        // drop.
        await Host.DisposeAsync();
        // Pooled idle connections of this process would otherwise stay attached to the database;
        // WITH (FORCE) also ends any other sessions.
        NpgsqlConnection.ClearAllPools();
        await using var conn = new NpgsqlConnection(_baseConnection);
        await conn.OpenAsync();
        // PostgreSQL cannot drop the database a session is connected to, hence the base
        // connection; IF EXISTS keeps the drop quiet when the database was never created.
        await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{_database}\" WITH (FORCE)", conn);
        await drop.ExecuteNonQueryAsync();
    }

    /// <summary>A client registered as the app registers it (AddElraTroClient), with its own token store.</summary>
    public (IElraTroClient Client, ITokenStore Tokens) NewClient()
    {
        // A new service provider per call, so each client has its own ITokenStore and tampering
        // with one client's tokens leaves the other tests untouched.
        var services = new ServiceCollection().AddElraTroClient(o => o.BaseUrl = BaseUrl).BuildServiceProvider();
        return (services.GetRequiredService<IElraTroClient>(), services.GetRequiredService<ITokenStore>());
    }
}

public class EmbeddedHostTests(HostFixture fixture) : IClassFixture<HostFixture>
{
    /// <summary>
    /// The owner is expected to still have the first known default password on a fresh database.
    /// </summary>
    private static string OwnerFirstPassword => DefaultCredentials.KnownDefaults[0];

    /// <summary>
    /// Each call signs in a fresh client, so two calls give two sessions of the same owner, each
    /// with its own company.
    /// </summary>
    private async Task<(IElraTroClient Client, ITokenStore Tokens, Guid CompanyId)> OwnerWithCompanyAsync(string name)
    {
        var (client, tokens) = fixture.NewClient();
        await client.Auth.LoginAsync("owner", OwnerFirstPassword);
        var created = await client.Companies.CreateAsync(new CreateCompanyCommand(
            name, new DateOnly(2025, 4, 1), new DateOnly(2025, 4, 1),
            IsGstEnabled: true, IsTdsEnabled: false, IsTcsEnabled: false, IsPayrollEnabled: false,
            IsCostCentresEnabled: false, IsBatchTrackingEnabled: false, IsMultiCurrencyEnabled: false));
        return (client, tokens, created.Id);
    }

    [Fact]
    public async Task Owner_signs_in_then_reads_companies_and_a_report()
    {
        var (client, _) = fixture.NewClient();

        var auth = await client.Auth.LoginAsync("owner", OwnerFirstPassword);
        Assert.False(string.IsNullOrEmpty(auth.AccessToken));
        Assert.Equal("owner@branorel.local", auth.Email);

        var created = await client.Companies.CreateAsync(new CreateCompanyCommand(
            "Host Test Traders", new DateOnly(2025, 4, 1), new DateOnly(2025, 4, 1),
            IsGstEnabled: true, IsTdsEnabled: false, IsTcsEnabled: false, IsPayrollEnabled: false,
            IsCostCentresEnabled: false, IsBatchTrackingEnabled: false, IsMultiCurrencyEnabled: false));

        var companies = await client.Companies.GetAllAsync();
        Assert.Contains(companies, c => c.Id == created.Id);

        // 2026-03-31 is the last day of the year that began on the 2025-04-01 given at creation.
        var trialBalance = await client.Reports.GetTrialBalanceAsync(created.Id, new DateOnly(2026, 3, 31));
        Assert.NotNull(trialBalance);
    }

    [Theory]
    [InlineData("owner", "not-the-password")]
    [InlineData("nobody@example.com", "whatever-1")]
    public async Task A_wrong_sign_in_is_refused(string user, string password)
    {
        var (client, _) = fixture.NewClient();

        // Both an unknown user and a known user with the wrong password must come back as 401, not
        // as some other error.
        var ex = await Assert.ThrowsAsync<ApiException>(() => client.Auth.LoginAsync(user, password));
        Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
    }

    [Theory]
    [InlineData(true)]  // expiring: refreshed before the call is sent
    [InlineData(false)] // rejected by the server (401): refreshed and the call retried
    public async Task AuthTokenHandler_refreshes_an_expired_or_invalid_access_token(bool expired)
    {
        var (client, tokens) = fixture.NewClient();
        var auth = await client.Auth.LoginAsync("owner", OwnerFirstPassword);

        // Expired: the expiry is moved a minute into the past while the token itself stays valid.
        // Otherwise the expiry is untouched and only the server can notice the bad token.
        if (expired) tokens.ExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(-1);
        else tokens.AccessToken = "not-a-valid-token";

        Assert.NotNull(await client.Companies.GetAllAsync());
        Assert.False(string.IsNullOrEmpty(tokens.AccessToken));
        // A new access token and a new refresh token both prove the refresh really ran and rotated
        // the pair.
        Assert.NotEqual(auth.AccessToken, tokens.AccessToken);
        Assert.NotEqual(auth.RefreshToken, tokens.RefreshToken);
    }

    [Fact]
    public async Task Enabling_sync_with_a_tally_company_already_mapped_to_another_company_is_refused()
    {
        var (client, _, first) = await OwnerWithCompanyAsync("Tally Map First Traders");
        var (other, _, second) = await OwnerWithCompanyAsync("Tally Map Second Traders");
        await client.TallySync.EnableSyncAsync(first, true, "Shared Tally Co");

        // A second session maps another company to the same name in different case and gets 409,
        // so the test relies on case-insensitive matching of Tally company names.
        var ex = await Assert.ThrowsAsync<ApiException>(() => other.TallySync.EnableSyncAsync(second, true, "shared tally co"));
        Assert.Equal(HttpStatusCode.Conflict, ex.StatusCode);
    }

    [Fact]
    public async Task A_journal_voucher_on_listed_ledgers_is_saved_listed_and_in_the_trial_balance()
    {
        var (client, _, companyId) = await OwnerWithCompanyAsync("Voucher Test Traders");

        // The ledgers and the "Journal" voucher type are those created with the company;
        // Assert.Single also fails if a name appears twice.
        var ledgers = (await client.Ledgers.GetAllAsync(companyId)).Items;
        var purchase = Assert.Single(ledgers, l => l.Name == "Purchase Account");
        var sales = Assert.Single(ledgers, l => l.Name == "Sales Account");
        var journal = Assert.Single(await client.VoucherTypes.GetAllAsync(companyId), t => t.Name == "Journal");

        var date = new DateOnly(2025, 5, 2); // the trial allows only the 1st or 2nd of a month
        // Debit and credit lines are both 1250, so the voucher balances.
        var saved = await client.Vouchers.CreateAsync(companyId, new CreateVoucherCommand(
            companyId, journal.Id, date, "Host test journal", null, null, Guid.NewGuid(),
            [
                new VoucherLineInput(purchase.Id, BalanceType.Debit, 1250m, null),
                new VoucherLineInput(sales.Id, BalanceType.Credit, 1250m, null),
            ]));

        var listed = await client.Vouchers.GetVouchersAsync(companyId, date, date);
        // The date range is the single voucher date; Amount is expected to equal one side's total,
        // 1250.
        Assert.Contains(listed.Items, v => v.Id == saved.Id && v.Amount == 1250m);

        var trialBalance = await client.Reports.GetTrialBalanceAsync(companyId, new DateOnly(2026, 3, 31));
        // It is the only voucher in this fresh company, so the trial balance totals are exactly
        // its 1250 on each side.
        Assert.Equal(1250m, trialBalance.TotalDebit);
        Assert.Equal(trialBalance.TotalDebit, trialBalance.TotalCredit);
    }
}
