/*
 * Runs the branch Sync Center's Data Safe backup and branch recovery restore end to end against
 * PostgreSQL. Each test class instance starts its own embedded ERP host on a newly named database.
 * BranchWithTwoVouchersAsync enrols the branch with the HQ fixture, creates a company and two
 * journal vouchers through the API, and opens the Sync Center store and ERP database on that same
 * connection. DisposeAsync stops the host and drops every database whose name starts with the
 * branch database's name, which includes copies made by a restore.
 */
using BranoRel.Application.Features.Companies.Commands;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Host;
using ElraTro.Desktop.SyncCenter.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace ElraTro.Desktop.SyncCenter.Tests;

/// <summary>
/// MainViewModel's Data Safe job (Back up now → DataSafeService.BackupAsync) and branch recovery's restore of
/// that backup (RestoreFromDataSafeAsync), for an enrolled branch whose own ERP database (on its own embedded
/// server, two vouchers) and Sync Center store are on the PostgreSQL stand-in.
/// </summary>
public sealed class DataSafeTests(HqFixture hq) : IClassFixture<HqFixture>, IAsyncLifetime
{
    private readonly EmbeddedHostManager _branch = new();
    /// <summary>
    /// The server comes from ELRATRO_PG_CONNECTION when it is set. Only the database name is
    /// replaced, with a 12-character GUID suffix, so each instance works in its own database.
    /// </summary>
    private readonly string _connection = new NpgsqlConnectionStringBuilder(
        Environment.GetEnvironmentVariable("ELRATRO_PG_CONNECTION") ?? "Host=127.0.0.1;Port=5432;Database=elratro;Username=elratro;Password=elratro")
        { Database = "elratro_branch_" + Guid.NewGuid().ToString("N")[..12] }.ConnectionString;
    /// <summary>
    /// No handler is attached to this Progress, so reports from the services are not observed.
    /// </summary>
    private readonly Progress<string> _progress = new();

    public async Task InitializeAsync()
    {
        // The provider is set before StartAsync so that the branch host starts with PostgreSQL.
        Environment.SetEnvironmentVariable("Database__Provider", "PostgreSQL");
        await _branch.StartAsync(0, _connection);
    }

    public async Task DisposeAsync()
    {
        await _branch.DisposeAsync();
        // Pools are cleared after the host stops so that idle pooled connections do not keep the
        // databases open. The drops then run from the postgres database, because the connection
        // cannot sit inside a database it drops.
        NpgsqlConnection.ClearAllPools();
        var b = new NpgsqlConnectionStringBuilder(_connection);
        var prefix = b.Database!;
        b.Database = "postgres";
        await using var conn = new NpgsqlConnection(b.ConnectionString);
        await conn.OpenAsync();
        var names = new List<string>();
        // starts_with with the branch name as prefix finds the branch database and any database
        // named from it, such as the _Recovered_ copy that a restore creates.
        await using (var list = new NpgsqlCommand("SELECT datname FROM pg_database WHERE starts_with(datname, @prefix)", conn))
        {
            list.Parameters.AddWithValue("prefix", prefix);
            await using var r = await list.ExecuteReaderAsync();
            while (await r.ReadAsync()) names.Add(r.GetString(0));
        }
        foreach (var name in names)
        {
            // WITH (FORCE) ends any sessions still open on the database so the drop can go
            // through. The name read from pg_database is quoted as an identifier.
            await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{name}\" WITH (FORCE)", conn);
            await drop.ExecuteNonQueryAsync();
        }
    }

    /// <summary>The branch's owner makes its company and two vouchers; Sync Center is enrolled with HQ and paired with it.</summary>
    private async Task<(SyncCenterSettings Settings, SyncCenterDatabase Store, ErpDatabase Erp, HttpClient HqOwner)> BranchWithTwoVouchersAsync(string name, string code)
    {
        var (settings, hqOwner, _) = await hq.EnrolledBranchAsync(name + " HQ", code);
        // A separate client built through the DI extension points at the branch host, not at HQ,
        // and signs in there as the owner.
        var client = new ServiceCollection().AddElraTroClient(o => o.BaseUrl = _branch.BaseUrl).BuildServiceProvider().GetRequiredService<IElraTroClient>();
        await client.Auth.LoginAsync("owner", DefaultCredentials.KnownDefaults[0]);
        var company = await client.Companies.CreateAsync(new CreateCompanyCommand(
            name, new DateOnly(2025, 4, 1), new DateOnly(2025, 4, 1),
            IsGstEnabled: true, IsTdsEnabled: false, IsTcsEnabled: false, IsPayrollEnabled: false,
            IsCostCentresEnabled: false, IsBatchTrackingEnabled: false, IsMultiCurrencyEnabled: false));
        var ledgers = (await client.Ledgers.GetAllAsync(company.Id)).Items;
        var journal = (await client.VoucherTypes.GetAllAsync(company.Id)).Single(t => t.Name == "Journal");
        // The first voucher carries 100 and the second 200, each debit matched by an equal credit.
        // Their narrations, Day 1 and Day 2, are what the restore test reads back.
        foreach (var day in new[] { 1, 2 })
            await client.Vouchers.CreateAsync(company.Id, new CreateVoucherCommand(
                company.Id, journal.Id, new DateOnly(2025, 5, day), "Day " + day, null, null, Guid.NewGuid(),
                [
                    new VoucherLineInput(ledgers.Single(l => l.Name == "Purchase Account").Id, BalanceType.Debit, 100m * day, null),
                    new VoucherLineInput(ledgers.Single(l => l.Name == "Sales Account").Id, BalanceType.Credit, 100m * day, null),
                ]));
        // Settings is pointed at the new company. The Sync Center store is then created in the
        // same database as the ERP data.
        settings.LocalCompanyId = company.Id;
        var store = new SyncCenterDatabase(_connection);
        await store.EnsureCreatedAsync();
        return (settings, store, new ErpDatabase(_connection), hqOwner);
    }

    [Fact]
    public async Task Back_up_now_sends_the_branch_database_to_HQ_and_an_unchanged_one_is_not_sent_again()
    {
        var (settings, store, erp, _) = await BranchWithTwoVouchersAsync("Safe Traders", "DS01");
        var dataSafe = new DataSafeService(store, erp);

        // A user-initiated backup is sent. Its message reports the size and the voucher count of
        // 2, and the stored state repeats that message.
        var sent = await dataSafe.BackupAsync(settings, userInitiated: true, _progress, default);

        Assert.True(sent.Done, sent.Message);
        Assert.Matches(@"^Data Safe backup sent to HQ: [\d.]+ MB, 2 voucher\(s\)\.$", sent.Message);
        var state = await dataSafe.GetStateAsync();
        Assert.True(state.LastOk);
        Assert.Equal(sent.Message, state.LastResult);
        // The second run, not started by the user, finds nothing changed since the first and sends
        // nothing.
        var again = await dataSafe.BackupAsync(settings, userInitiated: false, _progress, default);
        Assert.False(again.Done);
        Assert.Equal("Nothing changed since the last Data Safe backup.", again.Message);
    }

    [Fact]
    public async Task A_Data_Safe_backup_restores_into_a_new_database_holding_the_two_vouchers()
    {
        var (settings, store, erp, hqOwner) = await BranchWithTwoVouchersAsync("Restore Traders", "DS02");
        Assert.True((await new DataSafeService(store, erp).BackupAsync(settings, true, _progress, default)).Done);
        // The HQ owner authorises recovery for this branch with a reason and the current password.
        // The recovery check and the backup list come after that.
        await HqFixture.PostAsync<object>(hqOwner, $"branches/{settings.BranchId}/sync/recovery/authorize",
            new { reason = "Disk failed", currentPassword = DefaultCredentials.KnownDefaults[0] });
        var recovery = new BranchRecoveryService(store, erp);
        var check = await recovery.CheckAsync(settings);
        var backup = Assert.Single(await recovery.ListDataSafeBackupsAsync(settings));

        // Restore goes into a new database whose name starts with the branch database name and
        // _Recovered_. Reading it shows both vouchers in date order. DiscardAsync then reports
        // that the current database was left unchanged.
        var outcome = await recovery.RestoreFromDataSafeAsync(settings, check, backup, "Disk failed", _progress);

        Assert.True(outcome.Ok, string.Join("; ", outcome.Checks));
        Assert.StartsWith(new NpgsqlConnectionStringBuilder(_connection).Database + "_Recovered_", outcome.TempDatabase);
        await using (var restored = new ErpDatabase(new NpgsqlConnectionStringBuilder(_connection) { Database = outcome.TempDatabase }.ConnectionString).Open())
            Assert.Equal(["Day 1", "Day 2"], await restored.Vouchers.Where(v => v.CompanyId == settings.LocalCompanyId)
                .OrderBy(v => v.VoucherDate).Select(v => v.Narration!).ToListAsync());
        Assert.Equal("The recovered database was discarded. Your current database was not changed.", await recovery.DiscardAsync(settings));
    }
}
