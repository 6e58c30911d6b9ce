/*
 * Builds the headquarters connectivity summary for one company by loading active branches
 * (narrowed to the user's branch scope when a current user is supplied), active sync credentials,
 * device status reports and several per-branch backlog counts, then joining them in memory branch
 * by branch. A device's last-seen time is the later of its credential's last-seen and its status
 * report, and StateOf turns that into a state. A branch takes the best state among its devices, or
 * NotEnrolled when it has none. Device versions are compared with CompareVersions against the
 * highest reported version to flag outdated devices.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Policy;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>
/// Merkez ekranı için her aktif şubenin ve cihazlarının bağlantı durumunu, merkezde
/// reddedilen/bekleyen paket, pusula ve transfer sayılarıyla birlikte döndürür.
/// </summary>
public sealed class GetBranchConnectivityQueryHandler
    : IRequestHandler<GetBranchConnectivityQuery, BranchConnectivitySummaryDto>
{
    /// <summary>
    /// The position of each state in Order ranks it from best to worst; devices, branch states and
    /// the "best device" choice all sort by that index.
    /// </summary>
    public const string Online = "Online";
    public const string Late = "Late";
    public const string Offline = "Offline";
    public const string Never = "Never";
    public const string NotEnrolled = "NotEnrolled";

    private readonly IApplicationDbContext _db;
    /// <summary>
    /// Optional; when null no branch-scope filtering is applied and every active branch of the
    /// company is returned.
    /// </summary>
    private readonly ICurrentUserService? _user;

    public GetBranchConnectivityQueryHandler(IApplicationDbContext db, ICurrentUserService? user = null)
    {
        _db = db;
        _user = user;
    }

    /// <summary>Son görülme zamanına göre durum: 5 dk içinde Online, 1 saat içinde Late, sonrası Offline.</summary>
    public static string StateOf(DateTimeOffset? lastSeen, DateTimeOffset now)
    {
        // Both bounds are inclusive: seen exactly 5 minutes ago is Online, 30 minutes is Late, 61
        // minutes is Offline.
        if (lastSeen is not { } seen)
            return Never;
        if (now - seen <= TimeSpan.FromMinutes(5))
            return Online;
        return now - seen <= TimeSpan.FromHours(1) ? Late : Offline;
    }

    /// <summary>
    /// Sürümleri sayı dizisi olarak karşılaştırır, her parçayı ayrı ayrı. Düz metin
    /// karşılaştırması sürüm 10'u 2'nin altına düşürürdü.
    /// </summary>
    public static int CompareVersions(string a, string b)
    {
        // Missing trailing parts count as 0, so "1.10" vs "1.9" compares 10 with 9 and returns
        // positive, and "1.2" equals "1.2.0".
        var x = Parts(a);
        var y = Parts(b);
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var cmp = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
            if (cmp != 0)
                return cmp;
        }
        // Here every part matched numerically; only an empty version (blank input) is ranked
        // apart, e.g. "" vs "0" gives -1, while "1.2" vs "1.2.0" gives 0.
        if (x.Length == y.Length)
            return 0;
        if (x.Length == 0)
            return -1;
        return y.Length == 0 ? 1 : 0;
    }

    public async Task<BranchConnectivitySummaryDto> Handle(
        GetBranchConnectivityQuery request,
        CancellationToken ct)
    {
        // One timestamp is taken up front so every device is judged against the same instant, and
        // it is returned as the summary's time.
        var now = DateTimeOffset.UtcNow;
        var companyId = request.CompanyId;

        var branches = await _db.Branches.AsNoTracking()
            .Where(b => b.CompanyId == companyId && b.IsActive)
            .OrderBy(b => b.BranchCode)
            .Select(b => new { b.Id, b.BranchCode, b.BranchName, b.IsHeadquarters, b.ActivationStatus })
            .ToListAsync(ct);

        // Şube yetkisi kısıtlı kullanıcı yalnız izinli şubeleri görür.
        if (_user != null)
        {
            // A null result means no restriction; otherwise only branches whose Id is in the
            // allowed set are kept.
            var allowed = await BranchScope.AllowedAsync(_db, _user, companyId, ct);
            if (allowed != null)
                branches = branches.Where(b => allowed.Contains(b.Id)).ToList();
        }

        // Inactive credentials are dropped, so their devices appear nowhere in the rows.
        var credentials = await _db.BranchSyncCredentials.AsNoTracking()
            .Where(c => c.CompanyId == companyId && c.IsActive)
            .Select(c => new { c.Id, c.BranchId, c.DeviceLabel, c.LastSeenAtUtc })
            .ToListAsync(ct);

        // Keyed by the status row's Id, which is later looked up with the credential Id; all of
        // the company's status rows feed the latest-version calculation, whether or not an active
        // credential matches them.
        var statuses = await _db.BranchDeviceStatuses.AsNoTracking()
            .Where(s => s.CompanyId == companyId)
            .ToDictionaryAsync(s => s.Id, ct);

        // Keeps the strictly highest non-blank version (ties keep the first seen), e.g. "2.10"
        // beats "2.9"; stays null when no device reported a version, which disables the outdated
        // flag.
        var latest = statuses.Values
            .Select(s => s.AppVersion)
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Aggregate((string?)null, (best, v) => best == null || CompareVersions(v!, best) > 0 ? v : best);

        // Only envelopes with status "Failed" are counted; a branch with none gets 0 through
        // GetValueOrDefault below.
        var notAccepted = await _db.SyncIngestionEnvelopes.AsNoTracking()
            .Where(e => e.CompanyId == companyId && e.Status == "Failed")
            .GroupBy(e => e.SourceBranchId)
            .Select(g => new { g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Count, ct);

        // A single grouped query yields both counts per branch: acknowledged deliveries are
        // excluded, Failed ones go to the failed bucket and every other status counts as pending.
        var masterDeliveries = await _db.MasterBranchDeliveries.AsNoTracking()
            .Where(d => d.CompanyId == companyId && d.Status != MasterDeliveryStatus.Acknowledged)
            .GroupBy(d => new { d.BranchId, Failed = d.Status == MasterDeliveryStatus.Failed })
            .Select(g => new { g.Key.BranchId, g.Key.Failed, Count = g.Count() })
            .ToListAsync(ct);

        // Same split as the deliveries: "Applied" vouchers are excluded, "Failed" are counted as
        // failed and any other status as pending.
        var hqVouchers = await _db.HqBranchVouchers.AsNoTracking()
            .Where(h => h.CompanyId == companyId && h.Status != "Applied")
            .GroupBy(h => new { h.BranchId, Failed = h.Status == "Failed" })
            .Select(g => new { g.Key.BranchId, g.Key.Failed, Count = g.Count() })
            .ToListAsync(ct);

        // Outgoing means transfers still Approved at their source branch.
        var outgoingTransfers = await _db.InterBranchTransfers.AsNoTracking()
            .Where(t => t.CompanyId == companyId && t.Status == InterBranchTransferStatus.Approved)
            .GroupBy(t => t.SourceBranchId)
            .Select(g => new { g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Count, ct);

        // Incoming means transfers InTransit or Dispatched, counted at their destination branch.
        var incomingTransfers = await _db.InterBranchTransfers.AsNoTracking()
            .Where(t => t.CompanyId == companyId
                && (t.Status == InterBranchTransferStatus.InTransit || t.Status == InterBranchTransferStatus.Dispatched))
            .GroupBy(t => t.DestinationBranchId)
            .Select(g => new { g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Count, ct);

        var rows = new List<BranchConnectivityDto>();
        foreach (var b in branches)
        {
            var devices = credentials
                .Where(c => c.BranchId == b.Id)
                .Select(c =>
                {
                    // With no status report s stays null, so machine, version and OS are null,
                    // counters are 0 and OnHold is false.
                    statuses.TryGetValue(c.Id, out var s);
                    var lastSeen = Max(c.LastSeenAtUtc, s?.ReportedAtUtc);
                    // Flagged only when both the latest and the device version are known and the
                    // device's is strictly lower.
                    var outdated = latest != null && s?.AppVersion != null && CompareVersions(s.AppVersion, latest) < 0;
                    return new BranchDeviceConnectivityDto(
                        c.Id,
                        c.DeviceLabel,
                        s?.MachineName,
                        s?.AppVersion,
                        outdated,
                        s?.OsDescription,
                        lastSeen,
                        s?.ReportedAtUtc,
                        s?.LastSentAtUtc,
                        s?.PendingToSend ?? 0,
                        s?.FailedToSend ?? 0,
                        s?.StoppedToSend ?? 0,
                        s?.OnHold ?? false,
                        s?.LastProblem,
                        StateOf(lastSeen, now));
                })
                .OrderBy(d => Array.IndexOf(Order, d.State))
                .ThenBy(d => d.DeviceLabel)
                .ToList();

            // Şubenin durumu en iyi durumdaki cihazınınkidir.
            var state = devices.Count == 0
                ? NotEnrolled
                : devices.Select(d => d.State).OrderBy(x => Array.IndexOf(Order, x)).First();

            // The branch's last-seen is the latest of its devices' times, and null when the branch
            // has no devices.
            rows.Add(new BranchConnectivityDto(
                b.Id,
                b.BranchCode,
                b.BranchName,
                b.IsHeadquarters,
                b.ActivationStatus.ToString(),
                state,
                devices.Max(d => d.LastSeenAtUtc),
                devices,
                notAccepted.GetValueOrDefault(b.Id),
                Sum(masterDeliveries, p => p.BranchId == b.Id && !p.Failed, p => p.Count),
                Sum(masterDeliveries, p => p.BranchId == b.Id && p.Failed, p => p.Count),
                Sum(hqVouchers, h => h.BranchId == b.Id && !h.Failed, h => h.Count),
                Sum(hqVouchers, h => h.BranchId == b.Id && h.Failed, h => h.Count),
                outgoingTransfers.GetValueOrDefault(b.Id),
                incomingTransfers.GetValueOrDefault(b.Id)));
        }

        // Cihazı kayıtlı olmayan merkez sayaçlara katılmaz.
        var counted = rows.Where(r => !r.IsHeadquarters || r.State != NotEnrolled).ToList();
        // Each branch counts once, however many of these conditions it meets.
        var needsAttention = counted.Count(r =>
            r.State is Offline or Never or NotEnrolled
            || r.NotAcceptedAtHq > 0
            || r.MasterPackagesFailed > 0
            || r.HqVouchersFailed > 0
            || r.Devices.Any(d => d.OnHold || d.StoppedToSend > 0 || d.IsOutdated));

        // Never and NotEnrolled share one counter, and the returned rows still include an
        // unenrolled headquarters, ordered headquarters first, then by branch code.
        return new BranchConnectivitySummaryDto(
            now,
            latest,
            counted.Count(r => r.State == Online),
            counted.Count(r => r.State == Late),
            counted.Count(r => r.State == Offline),
            counted.Count(r => r.State is Never or NotEnrolled),
            needsAttention,
            rows.OrderByDescending(r => r.IsHeadquarters).ThenBy(r => r.BranchCode).ToList());
    }

    private static readonly string[] Order = { Online, Late, Offline, Never, NotEnrolled };

    /// <summary>Sürüm metnini sayı parçalarına ayırır; baştaki "v" ve "+", "-", boşluk sonrası atılır.</summary>
    internal static int[] Parts(string v)
    {
        // Example: " v1.2.3-beta+5" is trimmed, loses the leading "v", is cut at the first "+",
        // "-" or space to "1.2.3" and becomes [1, 2, 3]; a non-numeric part such as "x" becomes 0.
        if (string.IsNullOrWhiteSpace(v))
            return Array.Empty<int>();
        return v.Trim().TrimStart('v', 'V').Split('+', '-', ' ')[0]
            .Split('.')
            .Select(p => int.TryParse(p, out var n) ? n : 0)
            .ToArray();
    }

    /// <summary>
    /// Filters the grouped rows for one branch and bucket and adds their counts, giving 0 when
    /// nothing matches.
    /// </summary>
    internal static int Sum<T>(IEnumerable<T> src, Func<T, bool> pick, Func<T, int> count) =>
        src.Where(pick).Sum(count);

    /// <summary>
    /// Returns null only when both are null; otherwise the later of the two values that are
    /// present.
    /// </summary>
    private static DateTimeOffset? Max(DateTimeOffset? a, DateTimeOffset? b) =>
        a is null ? b : b is null ? a : a > b ? a : b;
}
