/*
 * Every test here shares one HqFixture through IClassFixture, so a single HQ server and database
 * serve the whole class, and each test enrols its own company and branch code (BR01 to BR05) to
 * stay clear of the others. The first tests call HqClient directly with an enrolment's settings.
 * The later ones pair that enrolment with a branch ERP server through PairedBranchAsync and drive
 * SyncEngine.RunCycleAsync, then check its result, the store's packages and log, and the cycle
 * lock.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using BranoRel.Application.Features.MasterDistribution.Dtos;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Enums;
using BranoRel.Application.Features.BranchSync.Dtos;
using BranoRel.Application.Features.BranchSync.HqDashboard;
using BranoRel.Application.Features.BranchSync.Services;
using ElraTro.Desktop.SyncCenter.Services;

namespace ElraTro.Desktop.SyncCenter.Tests;

/// <summary>
/// MainViewModel's sync job (SyncNow → SyncEngine.RunCycleAsync, behind its licence check): the HQ calls of a
/// cycle against a live HQ, and whole cycles through the Sync Center store (SyncCenterDatabase on PostgreSQL)
/// of a branch PC with its own ERP server.
/// </summary>
public class SyncCycleTests(HqFixture hq) : IClassFixture<HqFixture>
{
    [Fact]
    public async Task An_enrolled_branch_runs_the_HQ_calls_of_a_cycle()
    {
        var (settings, _, _) = await hq.EnrolledBranchAsync("Cycle Traders", "BR01");
        // UnprotectSecret reverses the SyncCenterSettings.Protect that EnrolledBranchAsync
        // applied, so the client signs in with the credential secret HQ issued at enrolment.
        using var client = new HqClient(settings.HqUrl, settings.HqCompanyId, settings.CredentialId, settings.UnprotectSecret());

        // Number series and branch settings, users, network stock.
        var token = await client.GetTokenAsync(default);
        // The token HQ issues for this credential names the branch it was enrolled for, so its id
        // and code must match the enrolment.
        Assert.Equal(settings.BranchId, token.BranchId);
        Assert.Equal("BR01", token.BranchCode);
        Assert.NotNull(await client.GetBranchUsersAsync(settings.BranchId, default));
        Assert.NotNull(await client.GetNetworkStockAsync(settings.BranchId, default));

        // Send: one event whole, one damaged on the way.
        const string payload = "{}";
        var whole = new SyncPushEventDto(Guid.NewGuid(), 1, "Voucher", Guid.NewGuid(), "Delete", payload, SyncJson.Sha256(payload), DateTimeOffset.UtcNow);
        // The copy keeps the "{}" payload but carries the checksum of "{ }", so the checksum no
        // longer matches the payload. Only the whole event is acknowledged, and the damaged one
        // comes back in FailedEventIds, keyed by its event id, with a Checksum mismatch reason.
        var damaged = whole with { EventId = Guid.NewGuid(), SequenceNumber = 2, ChecksumSha256 = SyncJson.Sha256("{ }") };
        var pushed = await client.PushAsync(settings.BranchId, [whole, damaged], default);
        Assert.Equal([whole.EventId], pushed.AcknowledgedEventIds);
        Assert.Contains("Checksum mismatch", pushed.FailedEventIds[damaged.EventId]);

        // Receive: nothing published, transferred or posted for this branch yet; then the status report.
        Assert.Empty(await client.GetPendingPackagesAsync(settings.BranchId, default));
        Assert.Empty(await client.GetTransfersAsync(settings.BranchId, default));
        Assert.Empty(await client.GetHqVouchersAsync(settings.BranchId, default));
        Assert.True(await client.ReportStatusAsync(settings.BranchId, new BranchDeviceStatusRequest(
            SyncEngine.AppVersion(), Environment.MachineName, RuntimeInformation.OSDescription,
            0, 0, 0, false, DateTimeOffset.UtcNow, null), default));
    }

    [Fact]
    public async Task HQ_refuses_a_wrong_device_secret()
    {
        var (settings, _, _) = await hq.EnrolledBranchAsync("Refused Traders", "BR02");
        // The enrolment is real but the secret is not, so HQ turns the credential away at the
        // token request and the client raises HqAccessDeniedException.
        using var client = new HqClient(settings.HqUrl, settings.HqCompanyId, settings.CredentialId, "not-the-secret");

        await Assert.ThrowsAsync<HqAccessDeniedException>(() => client.GetTokenAsync(default));
    }

    [Fact]
    public async Task A_cycle_needs_a_local_company_paired_with_the_enrolment()
    {
        // EnrolledBranchAsync never sets LocalCompanyId; only PairedBranchAsync fills it after
        // creating the branch company. With no local company in these settings, RunCycleAsync must
        // refuse with an InvalidOperationException that mentions "not enrolled".
        var (settings, _, _) = await hq.EnrolledBranchAsync("Unpaired Traders", "BR03");
        var engine = new SyncEngine(new SyncCenterDatabase("Server=localhost;Database=ElraTro"), new ErpDatabase(""));

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => engine.RunCycleAsync(settings));
        Assert.Contains("not enrolled", ex.Message);
    }

    [Fact]
    public async Task A_cycle_through_the_store_sends_two_branch_vouchers_and_stages_a_master_package_from_HQ()
    {
        var (enrolled, owner, _) = await hq.EnrolledBranchAsync("Store Traders", "BR04");
        // Pairing writes a BranchSyncIdentity into the branch ERP database and saves the settings
        // in the store. The returned settings are read back from the store, so the next asserts
        // check that the round trip keeps the enrolment and its secret.
        var (settings, engine, store, branch, companyId) = await hq.PairedBranchAsync(enrolled, "Store Traders Branch");
        Assert.True(settings.IsEnrolled);
        Assert.Equal(enrolled.UnprotectSecret(), settings.UnprotectSecret());

        // Two vouchers made at the branch; a master package built and published at HQ.
        var ledgers = (await branch.Ledgers.GetAllAsync(companyId)).Items;
        var journal = (await branch.VoucherTypes.GetAllAsync(companyId)).Single(t => t.Name == "Journal");
        // Each voucher debits Purchase Account and credits Sales Account by the same amount, 500
        // and then 700, so both balance. The cycle then has two branch vouchers to send, which
        // matches Sent being 2 below.
        foreach (var amount in new[] { 500m, 700m })
            await branch.Vouchers.CreateAsync(companyId, new CreateVoucherCommand(
                companyId, journal.Id, new DateOnly(2025, 5, 2), "Made at the branch", null, null, Guid.NewGuid(),
                [
                    new VoucherLineInput(ledgers.Single(l => l.Name == "Purchase Account").Id, BalanceType.Debit, amount, null),
                    new VoucherLineInput(ledgers.Single(l => l.Name == "Sales Account").Id, BalanceType.Credit, amount, null),
                ]));
        // The package is built from all ledgers and published to this branch alone, so the cycle
        // finds exactly one new package.
        var package = await HqFixture.PostAsync<MasterDistributionPackageDto>(owner, "master-packages/build", new { title = "Ledgers from HQ", allLedgers = true });
        await HqFixture.PostAsync<bool>(owner, $"master-packages/{package.Id}/publish", new { branchIds = new[] { settings.BranchId } });

        var result = await engine.RunCycleAsync(settings);

        Assert.Equal(2, result.Sent);
        Assert.Equal(1, result.NewPackages);
        Assert.Equal("Ledgers from HQ", Assert.Single(await store.GetPackagesAsync()).Title);
        // The log line embeds the package number and title; for package number 1 it reads
        // "Received master package #1 'Ledgers from HQ' from HQ."
        Assert.Contains(await store.GetLogAsync(), e => e.Message == "Received master package #" + package.PackageNumber + " 'Ledgers from HQ' from HQ.");
    }

    [Fact]
    public async Task A_second_cycle_is_refused_while_one_holds_the_cycle_lock()
    {
        var (enrolled, _, _) = await hq.EnrolledBranchAsync("Locked Traders", "BR05");
        var (settings, engine, store, _, _) = await hq.PairedBranchAsync(enrolled, "Locked Traders Branch");
        const string refusal = "Another Sync Center on this network is syncing right now.";

        // While this handle holds the store's cycle lock, RunCycleAsync reports the refusal as its
        // only problem instead of throwing. Disposing the handle at the end of the block releases
        // the lock, so the cycle after it no longer reports the refusal.
        await using (var running = await store.TryAcquireCycleLockAsync(default))
        {
            Assert.NotNull(running);
            Assert.Equal(refusal, Assert.Single((await engine.RunCycleAsync(settings)).Problems));
        }

        Assert.DoesNotContain(refusal, (await engine.RunCycleAsync(settings)).Problems);
    }

    [Fact]
    public async Task Init_db_creates_the_store_and_runs_again_on_it()
    {
        var connection = hq.NewBranchDatabase();
        for (var run = 0; run < 2; run++)
        {
            // Each run starts the built Sync Center assembly as its own dotnet process with
            // --init-db on the same branch database. The first run creates the store; the second
            // runs against the existing one and must also exit with 0.
            using var init = Process.Start(new ProcessStartInfo("dotnet")
            {
                ArgumentList = { Path.Combine(AppContext.BaseDirectory, "ElraTro.Desktop.SyncCenter.dll"), "--init-db", "--connection", connection },
            })!;
            await init.WaitForExitAsync();
            Assert.Equal(0, init.ExitCode);
        }

        // Both runs append a log entry instead of replacing the log, so two "created/verified by
        // Setup." lines show that the second run worked on the store the first one made instead of
        // starting it afresh.
        Assert.Equal(2, (await new SyncCenterDatabase(connection).GetLogAsync()).Count(e => e.Message.EndsWith("created/verified by Setup.")));
    }
}
