/*
 * Builds the calling branch's list of transfers awaiting its action. After the branch caller
 * guard, it reads the company's transfers where this branch is the source of an approved one or
 * the destination of a dispatched one. It then fetches codes and names for every branch involved
 * in one query. Each transfer is mapped to a document DTO seen from this branch's side. Reads use
 * no tracking.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Application.Features.InterBranchTransfers.Commands;
using BranoRel.Application.Features.InterBranchTransfers.Dtos;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.InterBranchTransfers.Queries;

/// <summary>Inter-branch transfer documents awaiting action by the calling branch:
/// approved transfers it has to send and dispatched transfers it has to receive.</summary>
public record GetBranchTransferDocumentsQuery(Guid CompanyId, Guid BranchId)
    : IRequest<List<BranchTransferDocumentDto>>, ICompanyScopedRequest;

public class GetBranchTransferDocumentsQueryHandler
    : IRequestHandler<GetBranchTransferDocumentsQuery, List<BranchTransferDocumentDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public GetBranchTransferDocumentsQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<List<BranchTransferDocumentDto>> Handle(
        GetBranchTransferDocumentsQuery request, CancellationToken cancellationToken)
    {
        await BranchCallerGuard.EnsureAsync(_db, _currentUser, request.CompanyId, request.BranchId, cancellationToken);
        // Writes any pending tracked changes before the read-only queries run.
        await _db.SaveChangesAsync(cancellationToken);

        // Oldest first and capped at 200, so a branch with more waiting items sees only the 200
        // oldest.
        var transfers = await _db.InterBranchTransfers.AsNoTracking()
            .Where(t => t.CompanyId == request.CompanyId
                        && ((t.SourceBranchId == request.BranchId && t.Status == InterBranchTransferStatus.Approved) ||
                            (t.DestinationBranchId == request.BranchId
                             && t.Status == InterBranchTransferStatus.Dispatched)))
            .OrderBy(t => t.CreatedAtUtc)
            .Take(200)
            .ToListAsync(cancellationToken);

        // Takes both ends of every transfer, deduplicated, for a single branch lookup. Three
        // transfers between the same two branches give two ids.
        var ids = transfers.SelectMany(t => new[] { t.SourceBranchId, t.DestinationBranchId }).Distinct().ToList();
        var names = await _db.Branches.AsNoTracking()
            .Where(b => ids.Contains(b.Id))
            .ToDictionaryAsync(b => b.Id, b => new { b.BranchCode, b.BranchName }, cancellationToken);

        return transfers.Select(t =>
        {
            // Outward when this branch sends; the counterpart is always the other end of the
            // transfer.
            var outward = t.SourceBranchId == request.BranchId;
            var counterpartId = outward ? t.DestinationBranchId : t.SourceBranchId;
            // A missing branch row leaves counterpart null, which shows as "?" and "Unknown
            // branch" instead of failing.
            names.TryGetValue(counterpartId, out var counterpart);
            // Item lines are built from the stored ItemsJson by the shared transfer mapping.
            return new BranchTransferDocumentDto(
                t.Id, t.TransferNumber, outward ? "Outward" : "Inward",
                counterpart?.BranchCode ?? "?", counterpart?.BranchName ?? "Unknown branch",
                t.Status, t.CreatedAtUtc, t.DispatchedAtUtc, t.DispatchVoucherNumber,
                t.Notes, InterBranchTransferMapping.Lines(t.ItemsJson));
        }).ToList();
    }
}
