/*
 * Reports the impact of restoring one master record of a given kind for one company, without
 * committing anything. The handler checks the kind with RecycleKinds.Require and passes the
 * context, company, kind and id to MasterRecycleBin.ImpactAsync. ResolveRootAsync loads one record
 * of a kind by id within a company, tracked or not, and pairs it with a display name.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.RecycleBin.Dtos;
using BranoRel.Domain.Common;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.RecycleBin;

/// <summary>
/// Dry-run restore of one master record: reports the impact of bringing it back so the UI can
/// confirm before committing.
/// </summary>
public record GetMasterRestoreImpactQuery(Guid CompanyId, string Kind, Guid Id)
    : IRequest<MasterRestoreImpactDto>, ICompanyScopedRequest;

public class GetMasterRestoreImpactQueryHandler : IRequestHandler<GetMasterRestoreImpactQuery, MasterRestoreImpactDto>
{
    private readonly IApplicationDbContext _db;

    public GetMasterRestoreImpactQueryHandler(IApplicationDbContext db) => _db = db;

    /// <summary>
    /// ImpactAsync gets the value returned by RecycleKinds.Require, not the raw request string.
    /// </summary>
    public Task<MasterRestoreImpactDto> Handle(GetMasterRestoreImpactQuery request, CancellationToken ct)
        => MasterRecycleBin.ImpactAsync(_db, request.CompanyId, RecycleKinds.Require(request.Kind), request.Id, ct);
}

internal static partial class MasterRecycleBin
{
    // Loads the record itself within the company, together with its display name; throws when it
    // doesn't exist.
    private static async Task<(BaseAuditableEntity? Entity, string Name)> ResolveRootAsync(
        IApplicationDbContext db, bool track, Guid id, Guid companyId, string kind, CancellationToken ct)
    {
        // Every branch matches on both Id and CompanyId, so another company's record counts as
        // missing. Pass track as true when the caller will change the entity; false uses
        // AsNoTracking. An unlisted kind gives null.
        BaseAuditableEntity? e = kind switch
        {
            "ledger" => await (track ? db.Ledgers : db.Ledgers.AsNoTracking())
                .FirstOrDefaultAsync(x => x.Id == id && x.CompanyId == companyId, ct),
            "stockItem" => await (track ? db.StockItems : db.StockItems.AsNoTracking())
                .FirstOrDefaultAsync(x => x.Id == id && x.CompanyId == companyId, ct),
            "stockGroup" => await (track ? db.StockItemGroups : db.StockItemGroups.AsNoTracking())
                .FirstOrDefaultAsync(x => x.Id == id && x.CompanyId == companyId, ct),
            "stockCategory" => await (track ? db.StockCategories : db.StockCategories.AsNoTracking())
                .FirstOrDefaultAsync(x => x.Id == id && x.CompanyId == companyId, ct),
            "unit" => await (track ? db.Units : db.Units.AsNoTracking())
                .FirstOrDefaultAsync(x => x.Id == id && x.CompanyId == companyId, ct),
            "accountGroup" => await (track ? db.AccountGroups : db.AccountGroups.AsNoTracking())
                .FirstOrDefaultAsync(x => x.Id == id && x.CompanyId == companyId, ct),
            _ => null,
        };
        // Both a missing row and an unknown kind end here as NotFoundException, labelled through
        // RecycleKinds.Label.
        if (e is null) throw new NotFoundException(RecycleKinds.Label(kind), id);
        // Units show their Symbol instead of a name. Any other entity type falls back to the id as
        // text.
        string name = e switch
        {
            Ledger l => l.Name,
            StockItem i => i.Name,
            StockItemGroup g => g.Name,
            StockCategory c => c.Name,
            UnitOfMeasure u => u.Symbol,
            AccountGroup ag => ag.Name,
            _ => id.ToString(),
        };
        // The entity is never null here, even though the tuple type allows null.
        return (e, name);
    }
}
