using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using BranoRel.Application.Features.Branches.Dtos;
using BranoRel.Application.Features.Companies.Commands;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Domain.Entities.MultiBranch;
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
/// Sync Center's own classes run on PostgreSQL too (Database:Provider).
/// </summary>
public sealed class HqFixture : IAsyncLifetime
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
    private string _baseConnection = "";
    private string _database = "";
    private readonly List<string> _branchDatabases = [];
    private readonly List<EmbeddedHostManager> _branchHosts = [];

    public EmbeddedHostManager Host { get; } = new();
    public string HqUrl { get; private set; } = "";

    public async Task InitializeAsync()
    {
        _baseConnection = Environment.GetEnvironmentVariable("ELRATRO_PG_CONNECTION")
            ?? "Host=127.0.0.1;Port=5432;Database=elratro;Username=elratro;Password=elratro";
        var builder = new NpgsqlConnectionStringBuilder(_baseConnection);
        _database = builder.Database = "elratro_hq_" + Guid.NewGuid().ToString("N")[..12];
        Environment.SetEnvironmentVariable("ELRATRO_PG_CONNECTION", _baseConnection);
        Environment.SetEnvironmentVariable("Database__Provider", "PostgreSQL");
        HqUrl = await Host.StartAsync(0, builder.ConnectionString);
    }

    public async Task DisposeAsync()
    {
        await Host.DisposeAsync();
        foreach (var branch in _branchHosts) await branch.DisposeAsync();
        NpgsqlConnection.ClearAllPools();
        await using var conn = new NpgsqlConnection(_baseConnection);
        await conn.OpenAsync();
        foreach (var database in _branchDatabases.SelectMany(d => new[] { d, d + "_SyncCenter" }).Append(_database))
        {
            await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{database}\" WITH (FORCE)", conn);
            await drop.ExecuteNonQueryAsync();
        }
    }

    /// <summary>A fresh database on the test server for a branch PC, dropped at the end with its _SyncCenter store.</summary>
    public string NewBranchDatabase()
    {
        var builder = new NpgsqlConnectionStringBuilder(_baseConnection) { Database = "elratro_br_" + Guid.NewGuid().ToString("N")[..12] };
        _branchDatabases.Add(builder.Database);
        return builder.ConnectionString;
    }

    /// <summary>
    /// The branch PC: its own ERP server (as the desktop app embeds it) on a fresh database with one company,
    /// and Sync Center's store beside that database, paired with the enrolment as Sync Center's Enrol does
    /// (a BranchSyncIdentity for the company, the settings saved in the store).
    /// </summary>
    public async Task<(SyncCenterSettings Settings, SyncEngine Engine, SyncCenterDatabase Store, IElraTroClient Client, Guid CompanyId)> PairedBranchAsync(
        SyncCenterSettings enrolled, string company)
    {
        var connection = NewBranchDatabase();
        var host = new EmbeddedHostManager();
        _branchHosts.Add(host);
        var url = await host.StartAsync(0, connection);
        var client = new ServiceCollection().AddElraTroClient(o => o.BaseUrl = url).BuildServiceProvider().GetRequiredService<IElraTroClient>();
        await client.Auth.LoginAsync("owner", DefaultCredentials.KnownDefaults[0]);
        var created = await CreateCompanyAsync(client, company);

        var store = new SyncCenterDatabase(connection);
        await store.EnsureCreatedAsync();
        var erp = new ErpDatabase(connection);
        await using (var db = erp.Open())
        {
            db.BranchSyncIdentities.Add(BranchSyncIdentity.Create(created.Id, enrolled.BranchId, enrolled.BranchCode!,
                enrolled.BranchName!, enrolled.HqCompanyId, enrolled.HqUrl, enrolled.CredentialId));
            await db.SaveChangesAsync();
        }
        enrolled.LocalCompanyId = created.Id;
        enrolled.LocalCompanyName = company;
        await store.SaveSettingsAsync(enrolled.ToDictionary());
        return (SyncCenterSettings.From(await store.GetSettingsAsync()), new SyncEngine(store, erp), store, client, created.Id);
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
        var created = await CreateCompanyAsync(client, company);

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

    private static Task<CompanyDto> CreateCompanyAsync(IElraTroClient client, string company) =>
        client.Companies.CreateAsync(new CreateCompanyCommand(
            company, new DateOnly(2025, 4, 1), new DateOnly(2025, 4, 1),
            IsGstEnabled: true, IsTdsEnabled: false, IsTcsEnabled: false, IsPayrollEnabled: false,
            IsCostCentresEnabled: false, IsBatchTrackingEnabled: false, IsMultiCurrencyEnabled: false));

    public static async Task<T> PostAsync<T>(HttpClient http, string url, object body)
    {
        var response = await http.PostAsJsonAsync(url, body, Json);
        Assert.True(response.IsSuccessStatusCode, $"{url}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return (await response.Content.ReadFromJsonAsync<T>(Json))!;
    }
}
