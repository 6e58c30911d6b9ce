using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Common;

using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.AuditLogs.Queries;

/// <summary>
/// One changed value on one field of an audited record.
/// </summary>
public sealed record AuditChangeDto(
    Guid           LogId,
    DateTimeOffset OccurredAtUtc,
    Guid?          UserId,
    string?        UserName,
    string         EntityName,
    string         EntityId,
    string?        RecordName,
    string         Action,
    string         Field,
    string?        Before,
    string?        After,
    decimal?       Difference,
    decimal?       ChangePercent,
    bool           IsMajor);

/// <summary>
/// Filters for one company's field changes; the dates are optional, and major changes are judged
/// against MajorPercent, which defaults to 10.
/// </summary>
public record GetAuditChangesQuery(
    Guid          CompanyId,
    DateOnly?     FromDate,
    DateOnly?     ToDate,
    string?       EntityName      = null,
    Guid?         UserId          = null,
    bool          OnlyMajor       = false,
    decimal       MajorPercent    = 10m,
    bool          IncludeCreated  = false,
    int           MaxLogs         = 2000)
    : IRequest<AuditChangesDto>, ICompanyScopedRequest;

/// <summary>
/// Truncated marks that more matching logs existed than MaxLogs allowed; TotalCount and MajorCount
/// sit beside the listed items.
/// </summary>
public sealed record AuditChangesDto(
    IReadOnlyList<AuditChangeDto> Items,
    int TotalCount,
    int MajorCount,
    bool Truncated);

/// <summary>
/// Expands a company's most recent audit rows (newest first, at most MaxLogs) into field
/// changes, resolving every id they mention to a readable name.
/// </summary>
public class GetAuditChangesQueryHandler : IRequestHandler<GetAuditChangesQuery, AuditChangesDto>
{
    /// <summary>
    /// An Updated voucher row this close to an Edited row of the same voucher repeats header
    /// fields the Edited row already reports by name.
    /// </summary>
    private static readonly TimeSpan EditedNearby = TimeSpan.FromMinutes(1);

    private readonly IApplicationDbContext _db;
    public GetAuditChangesQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<AuditChangesDto> Handle(GetAuditChangesQuery request, CancellationToken cancellationToken)
    {
        var query = AuditLogFilter.Apply(_db.AuditLogs.AsNoTracking(), request.CompanyId,
            request.UserId, request.EntityName, request.FromDate, request.ToDate);
        if (!request.IncludeCreated)
            query = query.Where(a => a.Action != "Created");

        // One row past the cap tells a trail that was cut short from one that exactly fits.
        var max = Math.Max(1, request.MaxLogs);
        var rows = await query.OrderByDescending(a => a.OccurredAtUtc).ThenBy(a => a.Id)
            .Take(max + 1).ToListAsync(cancellationToken);
        var truncated = rows.Count > max;
        if (truncated) rows.RemoveAt(max);

        var users = await AuditLogFilter.UserNamesAsync(_db, rows.Select(a => a.UserId), cancellationToken);
        var logs = rows.Select(a => new AuditChanges.Log(a.Id, a.OccurredAtUtc, a.UserId,
            a.UserId is { } u ? users.GetValueOrDefault(u) : null,
            a.EntityName, a.EntityId, a.Action, a.BeforeJson, a.AfterJson)).ToList();

        // The records themselves are named from the same map as the ids their images mention.
        var recordIds = logs.Select(l => Guid.TryParse(l.EntityId, out var g) ? g : Guid.Empty)
            .Where(g => g != Guid.Empty);
        var names = await NamesAsync(AuditChanges.IdsIn(logs).Concat(recordIds).Distinct().ToList(), cancellationToken);

        var voucherEdits = logs
            .Where(l => l.Action == VoucherEditAudit.Action && l.EntityName == VoucherEditAudit.Entity)
            .ToLookup(l => l.EntityId);

        var changes = new List<AuditChangeDto>();
        foreach (var log in logs)
        {
            var recordName = Guid.TryParse(log.EntityId, out var id) && names.TryGetValue(id, out var name)
                ? name
                : log.EntityName;
            var editedNearby = voucherEdits[log.EntityId]
                .Any(e => e.Id != log.Id && (e.At - log.At).Duration() <= EditedNearby);
            changes.AddRange(AuditChanges.Expand(log, recordName, names, request.MajorPercent, editedNearby));
        }

        // The counts cover every change found; OnlyMajor narrows only the listed items.
        var majorCount = changes.Count(c => c.IsMajor);
        var items = request.OnlyMajor ? changes.Where(c => c.IsMajor).ToList() : changes;
        return new AuditChangesDto(items, changes.Count, majorCount, truncated);
    }

    /// <summary>
    /// Names of the masters, vouchers and users behind the ids, deleted ones included, so a
    /// change to a record that was later removed still reads by name.
    /// </summary>
    private async Task<Dictionary<Guid, string>> NamesAsync(List<Guid> ids, CancellationToken ct)
    {
        var names = new Dictionary<Guid, string>();
        foreach (var chunk in ids.Chunk(2000))
        {
            var c = chunk.ToList();
            var found = new List<KeyValuePair<Guid, string>>();
            found.AddRange(await _db.Ledgers.IgnoreQueryFilters().Where(x => c.Contains(x.Id))
                .Select(x => new KeyValuePair<Guid, string>(x.Id, x.Name)).ToListAsync(ct));
            found.AddRange(await _db.StockItems.IgnoreQueryFilters().Where(x => c.Contains(x.Id))
                .Select(x => new KeyValuePair<Guid, string>(x.Id, x.Name)).ToListAsync(ct));
            found.AddRange(await _db.AccountGroups.IgnoreQueryFilters().Where(x => c.Contains(x.Id))
                .Select(x => new KeyValuePair<Guid, string>(x.Id, x.Name)).ToListAsync(ct));
            found.AddRange(await _db.StockItemGroups.IgnoreQueryFilters().Where(x => c.Contains(x.Id))
                .Select(x => new KeyValuePair<Guid, string>(x.Id, x.Name)).ToListAsync(ct));
            found.AddRange(await _db.StockCategories.IgnoreQueryFilters().Where(x => c.Contains(x.Id))
                .Select(x => new KeyValuePair<Guid, string>(x.Id, x.Name)).ToListAsync(ct));
            found.AddRange(await _db.Units.IgnoreQueryFilters().Where(x => c.Contains(x.Id))
                .Select(x => new KeyValuePair<Guid, string>(x.Id, x.Name)).ToListAsync(ct));
            found.AddRange(await _db.VoucherTypes.IgnoreQueryFilters().Where(x => c.Contains(x.Id))
                .Select(x => new KeyValuePair<Guid, string>(x.Id, x.Name)).ToListAsync(ct));
            found.AddRange(await _db.CostCentres.IgnoreQueryFilters().Where(x => c.Contains(x.Id))
                .Select(x => new KeyValuePair<Guid, string>(x.Id, x.Name)).ToListAsync(ct));
            found.AddRange(await _db.Salesmen.IgnoreQueryFilters().Where(x => c.Contains(x.Id))
                .Select(x => new KeyValuePair<Guid, string>(x.Id, x.Name)).ToListAsync(ct));
            found.AddRange(await _db.SalesRoutes.IgnoreQueryFilters().Where(x => c.Contains(x.Id))
                .Select(x => new KeyValuePair<Guid, string>(x.Id, x.Name)).ToListAsync(ct));
            found.AddRange(await _db.Users.IgnoreQueryFilters().Where(x => c.Contains(x.Id))
                .Select(x => new KeyValuePair<Guid, string>(x.Id, x.FullName)).ToListAsync(ct));
            // A voucher reads as its type and number, e.g. "Sales 42".
            found.AddRange(await _db.Vouchers.IgnoreQueryFilters().Where(x => c.Contains(x.Id))
                .Select(x => new KeyValuePair<Guid, string>(x.Id,
                    x.VoucherType != null ? x.VoucherType.Name + " " + x.VoucherNumber : x.VoucherNumber))
                .ToListAsync(ct));
            foreach (var (id, name) in found)
                names.TryAdd(id, name);
        }
        return names;
    }
}
