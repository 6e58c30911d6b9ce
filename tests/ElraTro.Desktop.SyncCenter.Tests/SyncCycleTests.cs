using System.Runtime.InteropServices;
using BranoRel.Application.Features.BranchSync.Dtos;
using BranoRel.Application.Features.BranchSync.HqDashboard;
using BranoRel.Application.Features.BranchSync.Services;
using ElraTro.Desktop.SyncCenter.Services;

namespace ElraTro.Desktop.SyncCenter.Tests;

/// <summary>
/// MainViewModel's sync job (SyncNow → SyncEngine.RunCycleAsync). The cycle takes its lock in and stages into
/// the Sync Center store (SyncCenterDatabase, T-SQL on SQL Server), which cannot run here, so what runs is the
/// HQ side of the cycle: each HqClient call RunCycleAsync makes, in its order, against a live HQ.
/// </summary>
public class SyncCycleTests(HqFixture hq) : IClassFixture<HqFixture>
{
    [Fact]
    public async Task An_enrolled_branch_runs_the_HQ_calls_of_a_cycle()
    {
        var (settings, _, _) = await hq.EnrolledBranchAsync("Cycle Traders", "BR01");
        using var client = new HqClient(settings.HqUrl, settings.HqCompanyId, settings.CredentialId, settings.UnprotectSecret());

        // Number series and branch settings, users, network stock.
        var token = await client.GetTokenAsync(default);
        Assert.Equal(settings.BranchId, token.BranchId);
        Assert.Equal("BR01", token.BranchCode);
        Assert.NotNull(await client.GetBranchUsersAsync(settings.BranchId, default));
        Assert.NotNull(await client.GetNetworkStockAsync(settings.BranchId, default));

        // Send: one event whole, one damaged on the way.
        const string payload = "{}";
        var whole = new SyncPushEventDto(Guid.NewGuid(), 1, "Voucher", Guid.NewGuid(), "Delete", payload, SyncJson.Sha256(payload), DateTimeOffset.UtcNow);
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
        using var client = new HqClient(settings.HqUrl, settings.HqCompanyId, settings.CredentialId, "not-the-secret");

        await Assert.ThrowsAsync<HqAccessDeniedException>(() => client.GetTokenAsync(default));
    }

    [Fact]
    public async Task A_cycle_needs_a_local_company_paired_with_the_enrolment()
    {
        var (settings, _, _) = await hq.EnrolledBranchAsync("Unpaired Traders", "BR03");
        var engine = new SyncEngine(new SyncCenterDatabase("Server=localhost;Database=ElraTro"), new ErpDatabase(""));

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => engine.RunCycleAsync(settings));
        Assert.Contains("not enrolled", ex.Message);
    }
}
