/*
 * Lists one company's Tally sync issues with optional status, kind, date and text filters and
 * paging, along with counts of open issues by kind. It builds a filtered query, counts it, and
 * loads one ordered page. Two more reads then enrich that page: the current state of linked
 * vouchers and the company's voucher type names. The per-kind open counts come from the unfiltered
 * company query, so the request's filters never change them.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Application.Features.TallyImport.Queries;

public record GetTallySyncIssuesQuery(
    Guid CompanyId,
    string? Status = null,
    string? Kind = null,
    DateOnly? From = null,
    DateOnly? To = null,
    string? Search = null,
    int Skip = 0,
    int Take = 200) : IRequest<TallySyncIssueListDto>, ICompanyScopedRequest;

/// <summary>Issue review-queue rows for one company (read-only).
/// Open issues float first, then newest voucher date and detection. Resolves the optional voucher link (current voucher number/type/status, soft-deleted vouchers included)
/// and the ERP voucher-type name. Pure read.</summary>
public class GetTallySyncIssuesQueryHandler : IRequestHandler<GetTallySyncIssuesQuery, TallySyncIssueListDto>
{
    private readonly IApplicationDbContext _db;
    public GetTallySyncIssuesQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<TallySyncIssueListDto> Handle(GetTallySyncIssuesQuery request, CancellationToken ct)
    {
        // baseQ is kept apart from q so that the open counts further down see every issue for the
        // company.
        var baseQ = _db.TallySyncIssues.AsNoTracking().Where(i => i.CompanyId == request.CompanyId);
        var q = baseQ;

        // A blank Status means Open, and "All" in any case turns the filter off. An unrecognised
        // value such as "Closedd" also falls back to Open rather than matching nothing.
        var statusText = string.IsNullOrWhiteSpace(request.Status) ? TallySyncIssueStatuses.Open : request.Status.Trim();
        if (!statusText.Equals("All", StringComparison.OrdinalIgnoreCase))
        {
            var status = TallySyncIssueStatuses.All.FirstOrDefault(s => s.Equals(statusText, StringComparison.OrdinalIgnoreCase)) ?? TallySyncIssueStatuses.Open;
            q = q.Where(i => i.Status == status);
        }
        // An unrecognised Kind is ignored, so no kind filter is applied in that case.
        if (!string.IsNullOrWhiteSpace(request.Kind))
        {
            var kind = TallySyncIssueKinds.All.FirstOrDefault(k => k.Equals(request.Kind.Trim(), StringComparison.OrdinalIgnoreCase));
            if (kind is not null) q = q.Where(i => i.Kind == kind);
        }
        // Both bounds are inclusive. Once either bound is given, issues without an ERP voucher
        // date drop out.
        if (request.From is { } from) q = q.Where(i => i.ErpVoucherDate != null && i.ErpVoucherDate >= from);
        if (request.To is { } to) q = q.Where(i => i.ErpVoucherDate != null && i.ErpVoucherDate <= to);
        if (!string.IsNullOrWhiteSpace(request.Search))
        {
            // The trimmed term matches as a substring in any of the ERP or Tally voucher number
            // and type fields, or in the description.
            var term = request.Search.Trim();
            q = q.Where(i => (i.ErpVoucherNumber != null && i.ErpVoucherNumber.Contains(term)) || (i.ErpVoucherType != null && i.ErpVoucherType.Contains(term))
                          || (i.TallyVoucherNumber != null && i.TallyVoucherNumber.Contains(term)) || (i.TallyVoucherType != null && i.TallyVoucherType.Contains(term))
                          || i.Description.Contains(term));
        }

        // totalCount is taken after filtering but before Skip and Take, so it reflects every
        // matching row, not just the page.
        var totalCount = await q.CountAsync(ct);
        var openCount = await baseQ.Where(i => i.Status == TallySyncIssueStatuses.Open).GroupBy(i => i.Kind).Select(g => new { Kind = g.Key, Count = g.Count() }).ToListAsync(ct);

        // Out-of-range paging is adjusted rather than rejected. For example, Take 5000 becomes
        // 1000, Take 0 becomes 1, and Skip -3 becomes 0.
        var take = Math.Clamp(request.Take, 1, 1000);
        var skip = Math.Max(0, request.Skip);
        var rows = await q.OrderBy(i => i.Status == TallySyncIssueStatuses.Open ? 0 : 1) // open first
            .ThenByDescending(i => i.ErpVoucherDate).ThenByDescending(i => i.DetectedAtUtc).Skip(skip).Take(take).ToListAsync(ct);

        // Only vouchers referenced by the current page are loaded, each id once.
        // IgnoreQueryFilters lets soft-deleted vouchers still resolve, which is why the company
        // condition is written out explicitly.
        var voucherIds = rows.Where(r => r.VoucherId != null).Select(r => r.VoucherId!.Value).Distinct().ToList();
        var current = new Dictionary<Guid, (Guid TypeId, string Number, string Status, bool Cancelled)>();
        if (voucherIds.Count > 0)
        {
            var vouchers = await _db.Vouchers.AsNoTracking().IgnoreQueryFilters().Where(v => v.CompanyId == request.CompanyId && voucherIds.Contains(v.Id))
                .Select(v => new { v.Id, v.VoucherTypeId, v.VoucherNumber, v.Status, v.IsDeleted }).ToListAsync(ct);
            foreach (var v in vouchers)
                current[v.Id] = (v.VoucherTypeId, v.VoucherNumber, v.Status.ToString(), v.IsDeleted);
        }

        // All of the company's type names are loaded so that each linked voucher's VoucherTypeId
        // can be turned into a name.
        var typeNames = await _db.VoucherTypes.AsNoTracking().Where(t => t.CompanyId == request.CompanyId).ToDictionaryAsync(t => t.Id, t => t.Name, ct);

        var items = rows.Select(r =>
        {
            // found is false when the issue has no VoucherId or the voucher was not returned. The
            // voucher status, type name and number are then null and the cancelled flag is false.
            // That flag carries the voucher's IsDeleted value.
            var found = r.VoucherId is { } vid && current.TryGetValue(vid, out _);
            var c = found ? current[r.VoucherId!.Value] : default;
            return new TallySyncIssueDto(r.Id, r.Kind, r.Status, r.VoucherId, r.ErpVoucherType, r.ErpVoucherNumber, r.ErpVoucherDate, r.ErpAmount,
                r.TallyVoucherType, r.TallyVoucherNumber, r.TallyGuid, r.TallyAmount, r.Description, r.Resolution, r.AutoResolved, r.DetectedAtUtc, r.LastSeenAtUtc, r.ResolvedAtUtc,
                found ? c.Status : null, found && c.Cancelled, found && typeNames.TryGetValue(c.TypeId, out var n) ? n : null, found ? c.Number : null);
        }).ToList();

        // The overall open count is the sum of the per-kind counts, and the per-kind list is
        // sorted by kind.
        return new TallySyncIssueListDto(items, totalCount, openCount.Sum(x => x.Count),
            openCount.Select(x => new TallySyncIssueKindCountDto(x.Kind, x.Count)).OrderBy(x => x.Kind).ToList());
    }
}
