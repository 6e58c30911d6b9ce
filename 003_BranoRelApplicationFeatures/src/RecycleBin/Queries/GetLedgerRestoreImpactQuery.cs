using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.RecycleBin.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.RecycleBin.Queries;

/// <summary>
/// Dependency / collision report for restoring a soft-deleted ledger. Calls the shared
/// <see cref="MasterRecycleBin.ImpactAsync"/> logic.
/// </summary>
/// <param name="CompanyId">Company scoping.</param>
/// <param name="LedgerId">The soft-deleted ledger to evaluate.</param>
public record GetLedgerRestoreImpactQuery(Guid CompanyId, Guid LedgerId)
    : IRequest<LedgerRestoreImpactDto>, ICompanyScopedRequest;

/// <summary>
/// Restore-impact computation. Loads the ledger with filters bypassed, then calls the shared
/// impact logic.
/// </summary>
public class GetLedgerRestoreImpactQueryHandler
    : IRequestHandler<GetLedgerRestoreImpactQuery, LedgerRestoreImpactDto>
{
    private readonly IApplicationDbContext _db;

    public GetLedgerRestoreImpactQueryHandler(IApplicationDbContext db) { _db = db; }

    /// <summary>Thin wrapper for the MediatR pipeline.</summary>
    public async Task<LedgerRestoreImpactDto> Handle(GetLedgerRestoreImpactQuery request,
        CancellationToken cancellationToken)
        => await ComputeAsync(_db, request.CompanyId, request.LedgerId, cancellationToken);

    /// <summary>
    /// Direct, stateless entry point for the shared impact logic.
    /// </summary>
    public static async Task<LedgerRestoreImpactDto> ComputeAsync(IApplicationDbContext db,
        Guid companyId, Guid ledgerId, CancellationToken cancellationToken)
    {
        // Query filters are bypassed because the ledger is soft-deleted and would otherwise be
        // hidden; the company check in the predicate keeps another company's ledger from being
        // found by id alone.
        var ledger = await db.Ledgers.IgnoreQueryFilters().AsNoTracking()
            .FirstOrDefaultAsync(l => l.Id == ledgerId && l.CompanyId == companyId, cancellationToken)
                ?? throw new NotFoundException(nameof(Ledger), ledgerId);

        // Only a ledger already in the Recycle Bin can be assessed, so a live ledger is reported
        // as a conflict rather than not found.
        if (!ledger.IsDeleted)
            throw new ConflictException($"Ledger \"{ledger.Name}\" is not in the Recycle Bin.");

        // The "ledger" kind selects the ledger rules inside the shared impact logic, so this
        // report matches what other callers of that logic compute.
        var impact = await MasterRecycleBin.ImpactAsync(db, companyId, "ledger",
            ledger.Id, cancellationToken);

        // The name comes from the loaded ledger, so the report can label a ledger that ordinary
        // filtered queries no longer return.
        return new LedgerRestoreImpactDto(
            LedgerId: ledger.Id,
            Name: ledger.Name,
            HasBlockingCollision: impact.HasBlockingCollision,
            Warnings: impact.Warnings);
    }
}
