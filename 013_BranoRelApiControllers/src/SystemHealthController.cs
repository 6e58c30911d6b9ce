using Asp.Versioning;
using BranoRel.Application.Common.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Api.Controllers;

/// <summary>
/// A live read-out of the machine this API runs on: disk, RAM, CPU and this process.
/// It compares them with a recommended specification sized to the stored voucher volume.
/// Any shortfall is reported as a plain-English issue, not as a hard error.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/system/health")]
[Authorize(Policy = "InternalStaff")]
public class SystemHealthController : BaseApiController
{
    /// <summary>
    /// Used only to count vouchers for sizing the recommended baseline.
    /// </summary>
    private readonly IApplicationDbContext _db;

    public SystemHealthController(IApplicationDbContext db)
    {
        _db = db;
    }

    [HttpGet]
    [ProducesResponseType(typeof(SystemHealthDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<SystemHealthDto>> GetSystemHealth(CancellationToken ct)
    {
        // --- Disk: the drive this application is running from ---
        // AppContext.BaseDirectory is where this API process itself is running from; the drive
        // is taken from the root of that path rather than a hardcoded "C:". Any failure while
        // reading the drive leaves its capacity unknown instead of failing the endpoint.
        string diskPath = AppContext.BaseDirectory;
        long totalDiskBytes = 0;
        long freeDiskBytes = 0;
        try
        {
            var root = Path.GetPathRoot(diskPath);
            if (!string.IsNullOrEmpty(root))
            {
                var drive = new DriveInfo(root);
                if (drive.IsReady)
                {
                    totalDiskBytes = drive.TotalSize;
                    freeDiskBytes = drive.AvailableFreeSpace;
                    diskPath = root;
                }
            }
        }
        catch
        {
            // Leave the drive's capacity at 0/0 - a 0 total means "capacity unknown".
        }

        // Percent used is derived from free space, so reserved or quota-limited space counts as
        // used: 100 GB total with 25 GB available gives 75.0. A 0 total yields 0 rather than
        // dividing by zero.
        double diskUsedPercent = totalDiskBytes > 0
            ? Math.Round((1d - (double)freeDiskBytes / totalDiskBytes) * 100, 1, MidpointRounding.AwayFromZero)
            : 0;

        // --- RAM ---
        // GCMemoryInfo.TotalAvailableMemoryBytes is the total memory available to the garbage
        // collector. 0 means "unavailable"; normalised to null.
        long? totalMemoryBytes = null;
        try
        {
            var gcInfo = GC.GetGCMemoryInfo();
            if (gcInfo.TotalAvailableMemoryBytes > 0)
            {
                totalMemoryBytes = gcInfo.TotalAvailableMemoryBytes;
            }
        }
        catch
        {
            // The memory figure stays unknown.
        }

        // --- This process (the API itself) ---
        using var currentProcess = System.Diagnostics.Process.GetCurrentProcess();
        long processMemoryBytes = currentProcess.WorkingSet64;
        int processThreadCount = currentProcess.Threads.Count;
        // StartTime is local time, so uptime is computed against DateTime.Now, not UtcNow, to keep
        // both sides in the same clock.
        double processUptimeHours =
            Math.Round((DateTime.Now - currentProcess.StartTime).TotalHours, 2, MidpointRounding.AwayFromZero);

        // --- Voucher count: the data volume the recommended specification is sized by ---
        long totalVoucherCount = await _db.Vouchers.AsNoTracking().LongCountAsync(ct);

        // The baseline is recalculated on every call from the live voucher count, so the tier can
        // move up as data grows.
        var baseline = CalculateBaseline(totalVoucherCount);

        // --- Issues: plain-English warnings, not hard errors ---
        var issues = new List<string>();
        // Each check requires a known disk total, so an unreadable drive never raises a disk
        // warning. The 90 branch comes first so a nearly full disk gets one critical message, not
        // both.
        if (totalDiskBytes > 0 && diskUsedPercent >= 90)
        {
            issues.Add(
                $"Disk is {diskUsedPercent}% full - this slows database writes, Tally sync and " +
                $"report generation, and risks the application failing to save new vouchers once " +
                $"it fills up. Free up space or move to a larger drive.");
        }
        else if (totalDiskBytes > 0 && diskUsedPercent >= 80)
        {
            issues.Add(
                $"Disk is {diskUsedPercent}% full - getting close to the point where it starts " +
                $"to slow things down. Consider freeing up space soon.");
        }

        // Free space is in binary gigabytes: 16,106,127,360 bytes is 15.0 GB, exactly the Standard
        // minimum, which does not trigger the warning since the test is strictly below.
        double freeGb = freeDiskBytes / 1024d / 1024d / 1024d;
        if (totalDiskBytes > 0 && freeGb < baseline.MinimumFreeDiskGb)
        {
            issues.Add(
                $"Only {Math.Round(freeGb, 1, MidpointRounding.AwayFromZero)} GB free - below the " +
                $"{baseline.MinimumFreeDiskGb} GB this install's current data volume needs kept " +
                $"free for smooth operation.");
        }

        // When the memory figure is unknown, no RAM warning is raised, so a missing value never
        // counts as a shortfall.
        if (totalMemoryBytes is { } mem)
        {
            double ramGb = mem / 1024d / 1024d / 1024d;
            if (ramGb < baseline.RecommendedRamGb)
            {
                issues.Add(
                    $"This machine has about {Math.Round(ramGb, 1, MidpointRounding.AwayFromZero)} GB " +
                    $"RAM, below the {baseline.RecommendedRamGb} GB recommended for your current " +
                    $"data volume ({baseline.TierReason}). Reports and forms may feel sluggish under " +
                    $"load - upgrading RAM is the single most effective fix.");
            }
        }

        // ProcessorCount is the number of logical processors this process can use, so
        // hyper-threads count as cores here.
        if (Environment.ProcessorCount < baseline.RecommendedCpuCores)
        {
            issues.Add(
                $"This machine has {Environment.ProcessorCount} CPU core(s), below the " +
                $"{baseline.RecommendedCpuCores} recommended for your current data volume " +
                $"({baseline.TierReason}).");
        }

        // Critical depends only on disk usage reaching 90%; RAM, CPU or low free space alone can
        // only produce Warning. With no disk reading the percent is 0, so the status is at most
        // Warning.
        string overallStatus = issues.Count == 0 ? "Healthy" : diskUsedPercent >= 90 ? "Critical" : "Warning";

        return Ok(new SystemHealthDto(
            MachineName: Environment.MachineName,
            DiskPath: diskPath,
            TotalDiskBytes: totalDiskBytes,
            FreeDiskBytes: freeDiskBytes,
            DiskUsedPercent: diskUsedPercent,
            TotalMemoryBytes: totalMemoryBytes,
            ProcessMemoryBytes: processMemoryBytes,
            ProcessorCount: Environment.ProcessorCount,
            ProcessThreadCount: processThreadCount,
            ProcessUptimeHours: processUptimeHours,
            TotalVoucherCount: totalVoucherCount,
            OverallStatus: overallStatus,
            Issues: issues,
            RecommendedBaseline: baseline));
    }

    /// <summary>
    /// A recommended (not required) machine specification for this install, sized by its
    /// current voucher count - see <see cref="HardwareBaselineDto"/>. Tiers: "Standard"
    /// (&lt;75k vouchers), "Growing" (75k-300k) and "Large" (300k and more).
    /// </summary>
    private static HardwareBaselineDto CalculateBaseline(long totalVoucherCount) =>
        totalVoucherCount switch
        {
            >= 300_000 => new(
                RecommendedCpuCores: 8,
                RecommendedRamGb: 16,
                MinimumFreeDiskGb: 25,
                ComfortableFreeDiskGb: 40,
                Tier: "Large",
                TierReason: $"{totalVoucherCount:N0} vouchers on file - a large, established book of data"),
            >= 75_000 => new(
                RecommendedCpuCores: 6,
                RecommendedRamGb: 12,
                MinimumFreeDiskGb: 20,
                ComfortableFreeDiskGb: 25,
                Tier: "Growing",
                TierReason: $"{totalVoucherCount:N0} vouchers on file - a growing, actively-used book of data"),
            _ => new(
                RecommendedCpuCores: 4,
                RecommendedRamGb: 8,
                MinimumFreeDiskGb: 15,
                ComfortableFreeDiskGb: 15,
                Tier: "Standard",
                TierReason: $"{totalVoucherCount:N0} vouchers on file - a standard starting workload"),
        };
}

/// <summary>
/// A recommended (NOT required) machine specification for this install, sized by how big its
/// current data volume is. Falling below it is reported as an issue, not as an error.
/// </summary>
public record HardwareBaselineDto(
    int RecommendedCpuCores,
    int RecommendedRamGb,
    int MinimumFreeDiskGb,
    int ComfortableFreeDiskGb,
    string Tier,
    string TierReason);

/// <summary>
/// TotalMemoryBytes is null when unknown, while disk figures use 0 for unknown; clients must treat
/// the two differently.
/// </summary>
public record SystemHealthDto(
    string MachineName,
    string DiskPath,
    long TotalDiskBytes,
    long FreeDiskBytes,
    double DiskUsedPercent,
    long? TotalMemoryBytes,
    long ProcessMemoryBytes,
    int ProcessorCount,
    int ProcessThreadCount,
    double ProcessUptimeHours,
    long TotalVoucherCount,
    string OverallStatus,
    IReadOnlyList<string> Issues,
    HardwareBaselineDto RecommendedBaseline);
