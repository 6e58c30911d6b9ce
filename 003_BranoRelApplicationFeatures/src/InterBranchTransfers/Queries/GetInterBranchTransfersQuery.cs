/*
 * Lists a company's inter-branch transfers, newest first, optionally narrowed to one branch and
 * one status. The handler filters in the database and loads the matching transfers. It then makes
 * a second query for the names of the branches those transfers reference, and joins the names in
 * memory while building each DTO.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.InterBranchTransfers.Dtos;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.InterBranchTransfers.Queries;

public record GetInterBranchTransfersQuery(
    Guid CompanyId,
    Guid? BranchId = null,
    InterBranchTransferStatus? Status = null) : IRequest<List<InterBranchTransferDto>>, ICompanyScopedRequest;

public class GetInterBranchTransfersQueryHandler
    : IRequestHandler<GetInterBranchTransfersQuery, List<InterBranchTransferDto>>
{
    private readonly IApplicationDbContext _db;

    public GetInterBranchTransfersQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<List<InterBranchTransferDto>> Handle(
        GetInterBranchTransfersQuery request, CancellationToken cancellationToken)
    {
        // Company scoping is applied first, so the optional filters below only narrow within that
        // company.
        var query = _db.InterBranchTransfers.Where(t => t.CompanyId == request.CompanyId);

        // A branch matches whether it sends or receives, so a transfer from A to B appears for
        // both A and B.
        if (request.BranchId.HasValue)
            query = query.Where(t => t.SourceBranchId == request.BranchId.Value || t.DestinationBranchId == request.BranchId.Value);

        if (request.Status.HasValue)
            query = query.Where(t => t.Status == request.Status.Value);

        var transfers = await query.OrderByDescending(t => t.CreatedAtUtc).ToListAsync(cancellationToken);

        // Fetch branch names
        var branchIds = transfers.SelectMany(t => new[] { t.SourceBranchId, t.DestinationBranchId }).Distinct().ToList();
        // Names come from one batched lookup keyed by branch id. No transfers means an empty id
        // list, which matches no branches.
        var branches = await _db.Branches.Where(b => branchIds.Contains(b.Id))
            .ToDictionaryAsync(b => b.Id, b => b.BranchName, cancellationToken);

        // A branch id absent from the lookup maps to the name "Unknown" instead of failing.
        return transfers.Select(t => new InterBranchTransferDto(
            t.Id, t.CompanyId, t.TransferNumber,
            t.SourceBranchId, branches.TryGetValue(t.SourceBranchId, out var sbn) ? sbn : "Unknown",
            t.DestinationBranchId, branches.TryGetValue(t.DestinationBranchId, out var dbn) ? dbn : "Unknown",
            t.Status, t.RequestedByUserId, t.ApprovedByUserId,
            t.ApprovedAtUtc, t.DispatchedAtUtc, t.ReceivedAtUtc, t.ReconciledAtUtc,
            t.ItemsJson, t.Notes, t.DiscrepancyNotes,
            t.SourceVoucherId, t.DestinationVoucherId, t.CreatedAtUtc,
            t.DispatchVoucherNumber, t.ReceiptVoucherNumber
        )).ToList();
    }
}
