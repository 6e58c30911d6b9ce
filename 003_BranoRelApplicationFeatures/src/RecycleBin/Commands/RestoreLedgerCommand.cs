/*
 * Restores a soft-deleted ledger. It first computes the restore impact and refuses the restore if
 * there is a blocking collision or if warnings have not been acknowledged. It then loads the
 * ledger, clears its deletion markers and saves. Because the impact check runs before any change,
 * a refused restore leaves the row untouched.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.RecycleBin.Dtos;
using BranoRel.Application.Features.RecycleBin.Queries;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.RecycleBin.Commands;

public record RestoreLedgerCommand(Guid CompanyId, Guid LedgerId, bool AcknowledgeWarnings) : IRequest<RestoreResultDto>, ICompanyScopedRequest;

public class RestoreLedgerCommandHandler : IRequestHandler<RestoreLedgerCommand, RestoreResultDto>
{
    private readonly IApplicationDbContext _db;

    public RestoreLedgerCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<RestoreResultDto> Handle(RestoreLedgerCommand request, CancellationToken cancellationToken)
    {
        // Enforce collision-blocking and acknowledgment checks before proceeding
        var impact = await GetLedgerRestoreImpactQueryHandler.ComputeAsync(_db, request.CompanyId, request.LedgerId, cancellationToken);

        // A blocking collision is refused even when the caller has acknowledged the warnings; the
        // message comes from the first Danger warning.
        if (impact.HasBlockingCollision)
        {
            throw new ConflictException(impact.Warnings.First(w => w.Severity == "Danger").Message);
        }

        // Without acknowledgment, any warning stops the restore, including one that is not
        // blocking.
        if (impact.Warnings.Count > 0 && !request.AcknowledgeWarnings)
        {
            throw new ConflictException("This restore has warnings that must be reviewed and acknowledged before it can proceed.");
        }

        // Query filters are bypassed so the lookup can reach rows that global filters exclude; the
        // CompanyId condition keeps the lookup within the requesting company.
        var ledger = await _db.Ledgers
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(l => l.Id == request.LedgerId && l.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(Domain.Entities.Accounting.Ledger), request.LedgerId);

        ledger.IsDeleted = false;
        ledger.DeletedAtUtc = null;
        ledger.DeletedByUserId = null;

        await _db.SaveChangesAsync(cancellationToken);
        return new RestoreResultDto(true, $"Ledger \"{ledger.Name}\" has been restored.");
    }
}
