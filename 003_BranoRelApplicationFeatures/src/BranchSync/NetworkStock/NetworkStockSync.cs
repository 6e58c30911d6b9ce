/*
 * Builds a company-wide stock picture by paging through the live branch-stock query, and persists
 * such a picture as one JSON snapshot row per company. The query handler runs the branch caller
 * guard, then requests pages of 500 in-stock items until the last page or the item cap. Branch
 * columns are built from the first page only, enriched with city, phone and last-sync values from
 * the Branches table. NetworkStockStore serializes a payload and inserts or replaces the company's
 * row.
 */
using System.Text.Json;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.HqDashboard;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Domain.Entities.MultiBranch;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.NetworkStock;

/// <summary>
/// "Network stock" feature — a cross-branch stock picture gathered on the HQ and
/// kept as one JSON snapshot per company for the stock-analysis report.
/// </summary>
public sealed record NetworkStockItem(
    string Name,
    string PartNumber,
    string GroupName,
    string Unit,
    decimal SalesRate,
    List<decimal> Quantities);

/// <summary>
/// Snapshot body; AsOfDate and Branches are filled from the first page, while Items accumulate
/// across every page.
/// </summary>
public sealed class NetworkStockPayload
{
    public DateTime GeneratedAtUtc { get; set; }
    public DateOnly AsOfDate { get; set; }
    public List<NetworkStockBranch> Branches { get; set; } = [];
    public List<NetworkStockItem> Items { get; set; } = [];
}

/// <summary>Gathers the cross-branch stock picture, page by page, up to a safety cap.</summary>
public sealed record GetNetworkStockPackageQuery(Guid CompanyId, Guid BranchId)
    : IRequest<NetworkStockPayload>, ICompanyScopedRequest;

public sealed class GetNetworkStockPackageQueryHandler
    : IRequestHandler<GetNetworkStockPackageQuery, NetworkStockPayload>
{
    /// <summary>
    /// Upper bound on items kept, checked after each page and enforced again by trimming after the
    /// loop.
    /// </summary>
    public const int MaxItems = 20000;

    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _user;

    public GetNetworkStockPackageQueryHandler(
        IApplicationDbContext db, ICurrentUserService user)
    {
        _db = db;
        _user = user;
    }

    public async Task<NetworkStockPayload> Handle(
        GetNetworkStockPackageQuery request, CancellationToken ct)
    {
        // Fan-out is HQ's business.
        await BranchCallerGuard.EnsureAsync(
            _db, _user, request.CompanyId, request.BranchId, ct);
        await _db.SaveChangesAsync(ct);

        var live = new GetBranchStockQueryHandler(_db, null);

        var payload = new NetworkStockPayload { GeneratedAtUtc = DateTime.UtcNow };
        const int pageSize = 500;
        var page = 1;
        do
        {
            var res = await live.Handle(
                new GetBranchStockQuery(request.CompanyId, null, OnlyWithStock: true, OnlyShortages: false,
                    Page: page, PageSize: pageSize), ct);
            // Branch data is copied only once, so later pages are assumed to carry the same branch
            // list.
            if (page == 1)
            {
                payload.AsOfDate = res.AsOfDate;
                // Extra per-branch columns (city, phone, last sync) the nested
                // dashboard record doesn't carry.
                var ids = res.Branches.Select(b => b.BranchId).ToList();
                var extra = await _db.Branches.AsNoTracking()
                    .Where(b => ids.Contains(b.Id))
                    .Select(b => new { b.Id, b.City, b.PhoneNumber, b.LastSyncAtUtc })
                    .ToDictionaryAsync(b => b.Id, ct);
                // A branch with no matching Branches row still appears, with city, phone and last
                // sync set to null.
                payload.Branches = res.Branches.Select(b =>
                        extra.TryGetValue(b.BranchId, out var e)
                            ? new NetworkStockBranch(b.BranchId, b.BranchCode, b.BranchName,
                                b.IsHeadquarters, e.City, e.PhoneNumber, e.LastSyncAtUtc)
                            : new NetworkStockBranch(b.BranchId, b.BranchCode, b.BranchName,
                                b.IsHeadquarters, null, null, null))
                    .ToList();
            }
            // Quantities are rounded to three places with midpoints going away from zero, e.g.
            // 1.2345 becomes 1.235.
            payload.Items.AddRange(res.Items.Select(i => new NetworkStockItem(
                i.Name, i.PartNumber, i.GroupName, i.Unit, i.SalesRate,
                i.Quantities.Select(q => Math.Round(q, 3, MidpointRounding.AwayFromZero)).ToList())));
            // Stop at the last page, or as soon as the safety cap is hit.
            if (res.Items.Count == 0 || page * res.PageSize >= res.TotalItems
                || payload.Items.Count >= MaxItems)
                break;
            page++;
        } while (true);

        // A page can push the count past the cap before the break check sees it, so the list is
        // cut back to exactly MaxItems.
        if (payload.Items.Count > MaxItems)
            payload.Items = payload.Items.Take(MaxItems).ToList();

        return payload;
    }
}

/// <summary>
/// Persistence for the network-stock JSON (one row per company).
/// </summary>
public static class NetworkStockStore
{
    /// <summary>Inserts or replaces the snapshot; returns the item count stored.</summary>
    public static async Task<int> ApplyAsync(
        IApplicationDbContext db, Guid companyId, NetworkStockPayload payload, CancellationToken ct)
    {
        // An empty company id writes nothing and reports zero items.
        if (companyId == Guid.Empty) return 0;
        var json = SyncJson.Serialize(payload);
        var now = DateTime.UtcNow;
        // A payload without a generation time is stamped with the save time instead.
        var generated = payload.GeneratedAtUtc == default ? now : payload.GeneratedAtUtc;
        var row = await db.NetworkStockSnapshots.FirstOrDefaultAsync(
            s => s.CompanyId == companyId, ct);
        if (row is null)
            db.NetworkStockSnapshots.Add(NetworkStockSnapshot.Create(companyId, json, generated, now));
        else
            row.Replace(json, generated, now);
        await db.SaveChangesAsync(ct);
        // Returns the payload's item count, not a count of saved rows.
        return payload.Items.Count;
    }
}
