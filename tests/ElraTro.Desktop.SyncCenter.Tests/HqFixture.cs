using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using BranoRel.Application.Features.Branches.Dtos;
using BranoRel.Application.Features.Companies.Commands;
using BranoRel.Shared.Constants;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Host;
using ElraTro.Desktop.SyncCenter.Services;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace ElraTro.Desktop.SyncCenter.Tests;

/// <summary>
/// HQ: this project's own server, started through EmbeddedHostManager on a loopback port of its own and a
/// fresh PostgreSQL database (ELRATRO_PG_CONNECTION names the server; the database is dropped at the end).
/// </summary>
public sealed class HqFixture : IAsyncLifetime
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
    private string _baseConnection = "";
    private string _database = "";

    public EmbeddedHostManager Host { get; } = new();
    public string HqUrl { get; private set; } = "";

    public async Task InitializeAsync()
    {
        _baseConnection = Environment.GetEnvironmentVariable("ELRATRO_PG_CONNECTION")
            ?? "Host=127.0.0.1;Port=5432;Database=elratro;Username=elratro;Password=elratro";
        var builder = new NpgsqlConnectionStringBuilder(_baseConnection);
        _database = builder.Database = "elratro_hq_" + Guid.NewGuid().ToString("N")[..12];
        Environment.SetEnvironmentVariable("ELRATRO_PG_CONNECTION", _baseConnection);
        HqUrl = await Host.StartAsync(0, builder.ConnectionString);
    }

    public async Task DisposeAsync()
    {
        await Host.DisposeAsync();
        NpgsqlConnection.ClearAllPools();
        await using var conn = new NpgsqlConnection(_baseConnection);
        await conn.OpenAsync();
        await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{_database}\" WITH (FORCE)", conn);
        await drop.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// At HQ the owner creates a company and a branch and asks for its enrolment code; the branch PC
    /// redeems it as Sync Center's enrolment does (HqClient.EnrollAsync) and keeps the settings it saves.
    /// </summary>
    public async Task<(SyncCenterSettings Settings, HttpClient Owner, IElraTroClient Client)> EnrolledBranchAsync(string company, string branchCode)
    {
        var services = new ServiceCollection().AddElraTroClient(o => o.BaseUrl = HqUrl).BuildServiceProvider();
        var client = services.GetRequiredService<IElraTroClient>();
        await client.Auth.LoginAsync("owner", DefaultCredentials.KnownDefaults[0]);
        var created = await client.Companies.CreateAsync(new CreateCompanyCommand(
            company, new DateOnly(2025, 4, 1), new DateOnly(2025, 4, 1),
            IsGstEnabled: true, IsTdsEnabled: false, IsTcsEnabled: false, IsPayrollEnabled: false,
            IsCostCentresEnabled: false, IsBatchTrackingEnabled: false, IsMultiCurrencyEnabled: false));

        var owner = new HttpClient { BaseAddress = new Uri(HqUrl + "/api/v1/companies/" + created.Id + "/") };
        owner.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", services.GetRequiredService<ITokenStore>().AccessToken);
        var branch = await PostAsync<BranchDto>(owner, "branches", new { branchCode, branchName = branchCode + " Branch" });
        var challenge = await PostAsync<BranchEnrollmentChallengeDto>(owner, $"branches/{branch.Id}/enrollment-challenge", new { });

        var result = await HqClient.EnrollAsync(HqUrl, created.Id, branchCode, challenge.ChallengeCode,
            "test-pc", "Sync Center on test-pc (" + company + ")");
        var settings = new SyncCenterSettings
        {
            HqUrl = HqClient.NormalizeUrl(HqUrl),
            HqCompanyId = result.CompanyId,
            HqCompanyName = result.CompanyName,
            BranchId = result.BranchId,
            BranchCode = result.BranchCode,
            BranchName = result.BranchName,
            CredentialId = result.CredentialId,
            ProtectedSecret = SyncCenterSettings.Protect(result.CredentialSecret),
            EnrolledOnMachine = Environment.MachineName,
        };
        return (settings, owner, client);
    }

    public static async Task<T> PostAsync<T>(HttpClient http, string url, object body)
    {
        var response = await http.PostAsJsonAsync(url, body, Json);
        Assert.True(response.IsSuccessStatusCode, $"{url}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return (await response.Content.ReadFromJsonAsync<T>(Json))!;
    }
}
