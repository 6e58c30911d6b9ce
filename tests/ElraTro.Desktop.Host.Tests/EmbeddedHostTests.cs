using System.Net;
using BranoRel.Application.Features.Companies.Commands;
using BranoRel.Shared.Constants;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Host;

namespace ElraTro.Desktop.Host.Tests;

/// <summary>
/// The embedded server as the desktop app starts it, on a fresh PostgreSQL database of its own
/// (ELRATRO_PG_CONNECTION names the server; the database name is made unique per run).
/// </summary>
public sealed class HostFixture : IAsyncLifetime
{
    public EmbeddedHostManager Host { get; } = new();
    public string BaseUrl { get; private set; } = "";

    public async Task InitializeAsync()
    {
        var baseConnection = Environment.GetEnvironmentVariable("ELRATRO_PG_CONNECTION")
            ?? "Host=127.0.0.1;Port=5432;Database=elratro;Username=elratro;Password=elratro";
        var builder = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = baseConnection };
        builder["Database"] = "elratro_test_" + Guid.NewGuid().ToString("N")[..12];
        Environment.SetEnvironmentVariable("ELRATRO_PG_CONNECTION", baseConnection);
        BaseUrl = await Host.StartAsync(0, builder.ConnectionString);
    }

    public async Task DisposeAsync() => await Host.DisposeAsync();

    public ElraTroClient NewClient()
    {
        var tokens = new InMemoryTokenStore();
        var http = new HttpClient(new AuthTokenHandler(tokens, () => new HttpClient { BaseAddress = new Uri(BaseUrl) })
        {
            InnerHandler = new HttpClientHandler(),
        })
        { BaseAddress = new Uri(BaseUrl) };
        return new ElraTroClient(http, tokens);
    }
}

public class EmbeddedHostTests(HostFixture fixture) : IClassFixture<HostFixture>
{
    private static string OwnerFirstPassword => DefaultCredentials.KnownDefaults[0];

    [Fact]
    public async Task Owner_signs_in_then_reads_companies_and_a_report()
    {
        var client = fixture.NewClient();

        var auth = await client.Auth.LoginAsync("owner", OwnerFirstPassword);
        Assert.False(string.IsNullOrEmpty(auth.AccessToken));
        Assert.Equal("owner@branorel.local", auth.Email);

        var created = await client.Companies.CreateAsync(new CreateCompanyCommand(
            "Host Test Traders", new DateOnly(2025, 4, 1), new DateOnly(2025, 4, 1),
            IsGstEnabled: true, IsTdsEnabled: false, IsTcsEnabled: false, IsPayrollEnabled: false,
            IsCostCentresEnabled: false, IsBatchTrackingEnabled: false, IsMultiCurrencyEnabled: false));

        var companies = await client.Companies.GetAllAsync();
        Assert.Contains(companies, c => c.Id == created.Id);

        var trialBalance = await client.Reports.GetTrialBalanceAsync(created.Id, new DateOnly(2026, 3, 31));
        Assert.NotNull(trialBalance);
    }

    [Theory]
    [InlineData("owner", "not-the-password")]
    [InlineData("nobody@example.com", "whatever-1")]
    public async Task A_wrong_sign_in_is_refused(string user, string password)
    {
        var client = fixture.NewClient();

        var ex = await Assert.ThrowsAsync<ApiException>(() => client.Auth.LoginAsync(user, password));
        Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
    }
}
