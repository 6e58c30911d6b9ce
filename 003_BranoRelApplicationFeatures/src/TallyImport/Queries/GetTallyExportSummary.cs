using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.TallyImport.Queries;

// =====================================================================================
//  GET TALLY EXPORT SUMMARY
//  ------------------------
//  Single aggregating query that returns voucher counts for a company, split by
//  status and by whether a voucher came from the Tally import, plus the creation time
//  of the newest user-posted voucher.
// =====================================================================================

public class GetTallyExportSummaryQueryHandler
    : IRequestHandler<GetTallyExportSummaryQuery, TallyExportSummaryDto>
{
    private readonly IApplicationDbContext _db;
    public GetTallyExportSummaryQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<TallyExportSummaryDto> Handle(
        GetTallyExportSummaryQuery request, CancellationToken ct)
    {
        // Checked first so an unknown company throws NotFoundException instead of returning
        // all-zero counts.
        var companyExists = await _db.Companies
            .AsNoTracking()
            .AnyAsync(c => c.Id == request.CompanyId, ct);
        if (!companyExists)
            throw new NotFoundException("Company", request.CompanyId);

        // A voucher counts as Tally-imported when it has no creating user or was
        // created by the Tally import sentinel user.
        var importer = SystemUsers.TallyImportUserId;

        // Aggregate in a single DB round-trip: group by (Status, Imported) and count.
        var byStatus = await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId)
            .GroupBy(v => new { v.Status, Imported = v.CreatedByUserId == null || v.CreatedByUserId == importer })
            .Select(g => new
            {
                g.Key.Status,
                g.Key.Imported,
                Count = g.Count(),
            })
            .ToListAsync(ct);

        var totalVouchers = byStatus.Sum(r => r.Count);
        var cancelledCount = byStatus.Where(r => r.Status == VoucherStatus.Cancelled).Sum(r => r.Count);
        // Every status other than Cancelled and Posted counts as unposted, so a newly added status
        // lands here by default.
        var unpostedCount = byStatus
            .Where(r => r.Status != VoucherStatus.Cancelled && r.Status != VoucherStatus.Posted)
            .Sum(r => r.Count);
        // Imported and user-posted split the Posted rows with no overlap: with 10 Posted vouchers,
        // 4 of them imported, importedCount is 4 and postedCount is 6.
        var importedCount = byStatus.Where(r => r.Status == VoucherStatus.Posted && r.Imported).Sum(r => r.Count);
        var postedCount = byStatus.Where(r => r.Status == VoucherStatus.Posted && !r.Imported).Sum(r => r.Count);

        // Stays null when no user-posted voucher exists, so callers see no time rather than a
        // default date.
        DateTimeOffset? lastPostedAt = null;
        // Skips the second round-trip when the grouped counts already show no user-posted
        // vouchers.
        if (postedCount > 0)
        {
            // The filter is the negation of the Imported key above, so this query covers exactly
            // the rows counted in postedCount; the nullable cast lets MaxAsync return null instead
            // of throwing on an empty set.
            lastPostedAt = await _db.Vouchers.AsNoTracking()
                .Where(v =>
                    v.CompanyId == request.CompanyId &&
                    v.Status == VoucherStatus.Posted &&
                    v.CreatedByUserId != null &&
                    v.CreatedByUserId != importer)
                .MaxAsync(v => (DateTimeOffset?)v.CreatedAtUtc, ct);
        }

        return new TallyExportSummaryDto(
            totalVouchers,
            cancelledCount,
            unpostedCount,
            importedCount,
            postedCount,
            lastPostedAt);
    }
}
