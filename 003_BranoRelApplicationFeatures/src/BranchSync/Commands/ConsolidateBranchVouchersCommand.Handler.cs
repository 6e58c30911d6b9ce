/*
 * Consolidates one branch's pending sync envelopes. It checks that the branch belongs to the
 * company and picks the oldest batch of envelope ids. It hands those ids, with the branch code, to
 * SyncEnvelopeProcessor.ApplyAsync and turns its counts into a summary.
 */
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.Commands;

public record BranchConsolidationSummaryDto(
    Guid BranchId,
    int TotalEnvelopesProcessed,
    int NewlyImportedVouchers,
    int ReconciledVouchers,
    int FailedVouchers,
    DateTimeOffset ConsolidatedAtUtc,
    Dictionary<Guid, string>? Errors = null);

public class ConsolidateBranchVouchersCommandHandler : IRequestHandler<ConsolidateBranchVouchersCommand, BranchConsolidationSummaryDto>
{
    /// <summary>
    /// Caps each call: with 1,200 eligible envelopes, only the 500 with the lowest ServerSequence
    /// are taken.
    /// </summary>
    private const int BatchSize = 500;
    private readonly IApplicationDbContext _db;

    public ConsolidateBranchVouchersCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<BranchConsolidationSummaryDto> Handle(ConsolidateBranchVouchersCommand request, CancellationToken cancellationToken)
    {
        // Matching CompanyId as well as Id makes another company's branch look missing, so
        // NotFoundException is thrown.
        var branch = await _db.Branches.AsNoTracking()
            .FirstOrDefaultAsync(b => b.CompanyId == request.CompanyId && b.Id == request.BranchId, cancellationToken)
            ?? throw new NotFoundException("Branch", request.BranchId);

        // Failed envelopes are selected alongside Committed ones, so each call offers them to the
        // processor again.
        var ids = await _db.SyncIngestionEnvelopes
            .Where(e => e.CompanyId == request.CompanyId
                && e.SourceBranchId == request.BranchId
                && (e.Status == "Committed" || e.Status == "Failed"))
            .OrderBy(e => e.ServerSequence).Select(e => e.Id)
            .Take(BatchSize)
            .ToListAsync(cancellationToken);

        var r = await SyncEnvelopeProcessor.ApplyAsync(_db, request.CompanyId, request.BranchId, branch.BranchCode, ids, cancellationToken);
        // TotalEnvelopesProcessed is the number of ids selected, not of successes. Applied becomes
        // NewlyImportedVouchers and Superseded becomes ReconciledVouchers.
        return new BranchConsolidationSummaryDto(request.BranchId, ids.Count, r.Applied, r.Superseded, r.Failed, DateTimeOffset.UtcNow, r.Errors);
    }
}
