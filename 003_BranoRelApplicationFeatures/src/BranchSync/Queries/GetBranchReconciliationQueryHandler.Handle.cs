/*
 * Builds a reconciliation report for one branch of a company. It loads the branch, then counts
 * that branch's sync envelopes by status and the branch's vouchers. It also fetches up to 200
 * Committed or Failed envelopes and reads voucher details from each JSON payload. All of these are
 * combined into a single report DTO.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.Queries;

public class GetBranchReconciliationQueryHandler
    : IRequestHandler<GetBranchReconciliationQuery, BranchReconciliationReportDto>
{
    private readonly IApplicationDbContext _db;

    public GetBranchReconciliationQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<BranchReconciliationReportDto> Handle(
        GetBranchReconciliationQuery request, CancellationToken cancellationToken)
    {
        // Matching on both CompanyId and BranchId means a branch belonging to another company is
        // reported as not found.
        var branch = await _db.Branches
            .AsNoTracking()
            .FirstOrDefaultAsync(b => b.CompanyId == request.CompanyId && b.Id == request.BranchId,
                cancellationToken);

        if (branch is null)
            throw new NotFoundException("Branch", request.BranchId);

        // Nothing runs here; each CountAsync and the issue query below sends its own database
        // query with this filter, so the counts are taken at slightly different moments.
        var envelopes = _db.SyncIngestionEnvelopes
            .AsNoTracking()
            .Where(e => e.CompanyId == request.CompanyId && e.SourceBranchId == request.BranchId);

        // Envelopes in Committed status feed PendingEnvelopes, while those in Applied status feed
        // TotalIngestedEnvelopes.
        var pendingCount = await envelopes
            .CountAsync(e => e.Status == SyncEnvelopeStatus.Committed, cancellationToken);
        var committedCount = await envelopes
            .CountAsync(e => e.Status == SyncEnvelopeStatus.Applied, cancellationToken);
        var failedCount = await envelopes
            .CountAsync(e => e.Status == SyncEnvelopeStatus.Failed, cancellationToken);

        var localVouchersCount = await _db.Vouchers
            .AsNoTracking()
            .CountAsync(v => v.CompanyId == request.CompanyId && v.BranchId == request.BranchId,
                cancellationToken);

        // Ordered by ServerSequence descending, so the 200 rows are the latest committed or
        // failed submissions.
        var issueRows = await envelopes
            .Where(e => e.Status == SyncEnvelopeStatus.Committed || e.Status == SyncEnvelopeStatus.Failed)
            .OrderByDescending(e => e.ServerSequence)
            .Take(200)
            .Select(e => new { e.Id, e.Status, e.ErrorMessage, e.IngestedAtUtc, e.ApplyAttempts, PayloadJson = e.PayloadJson })
            .ToListAsync(cancellationToken);

        // Runs in memory on the fetched rows, since the payload parsing cannot be translated to
        // SQL.
        var recentIssues = issueRows.Select(e =>
        {
            string? voucherNumber = null;
            string? voucherType = null;
            DateOnly? voucherDate = null;
            // Only JsonException is caught, so an unparsable payload still yields an issue, with
            // all three voucher fields left null.
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(e.PayloadJson);
                var root = doc.RootElement;
                if (root.TryGetProperty("voucherNumber", out var vn)) voucherNumber = vn.GetString();
                if (root.TryGetProperty("voucherTypeName", out var vt)) voucherType = vt.GetString();
                // The date stays null when the property is missing or its text does not parse as a
                // DateOnly.
                if (root.TryGetProperty("voucherDate", out var vd)
                    && DateOnly.TryParse(vd.GetString(), out var parsed))
                    voucherDate = parsed;
            }
            catch (System.Text.Json.JsonException)
            {
                // ignore payload parse errors
            }

            return new BranchSyncIssueDto(e.Id, voucherNumber, voucherType, voucherDate,
                e.Status, e.ErrorMessage, e.IngestedAtUtc, e.ApplyAttempts);
        }).ToList();

        return new BranchReconciliationReportDto(
            BranchId: branch.Id,
            BranchCode: branch.BranchCode,
            BranchName: branch.BranchName,
            TotalIngestedEnvelopes: committedCount,
            TotalConsolidatedVouchers: localVouchersCount,
            PendingEnvelopes: pendingCount,
            LastSyncAtUtc: branch.LastSyncAtUtc,
            IsInSync: failedCount == 0 && pendingCount == 0,
            FailedEnvelopes: failedCount,
            Issues: recentIssues);
    }
}
