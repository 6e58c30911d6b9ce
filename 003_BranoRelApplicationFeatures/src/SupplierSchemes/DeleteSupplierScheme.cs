/*
 * Lists, creates, updates and deletes supplier schemes for one company through MediatR, with every
 * lookup filtered by the request's company id. Create and update first check that the referenced
 * supplier ledger and item group exist in that company. They then store the cleaned slabs as JSON
 * and save. Both return their result through the same mapping as the list query, which fills in
 * ledger and group names.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.SupplierSchemes;

public sealed record DeleteSupplierSchemeCommand(Guid CompanyId, Guid Id)
    : IRequest, ICompanyScopedRequest;

public sealed class SupplierSchemeHandlers :
    IRequestHandler<ListSupplierSchemesQuery, IReadOnlyList<SupplierSchemeDto>>,
    IRequestHandler<CreateSupplierSchemeCommand, SupplierSchemeDto>,
    IRequestHandler<UpdateSupplierSchemeCommand, SupplierSchemeDto>,
    IRequestHandler<DeleteSupplierSchemeCommand>
{
    private readonly IApplicationDbContext _db;
    public SupplierSchemeHandlers(IApplicationDbContext db) => _db = db;

    public async Task<IReadOnlyList<SupplierSchemeDto>> Handle(ListSupplierSchemesQuery q, CancellationToken ct)
    {
        // Read-only and sorted by name, so the list comes back alphabetical with no change
        // tracking.
        var list = await _db.SupplierSchemes.AsNoTracking()
            .Where(s => s.CompanyId == q.CompanyId)
            .OrderBy(s => s.Name)
            .ToListAsync(ct);
        return await ToDtosAsync(q.CompanyId, list, ct);
    }

    private async Task<List<SupplierSchemeDto>> ToDtosAsync(
        Guid companyId, IReadOnlyList<SupplierScheme> schemes, CancellationToken ct)
    {
        // Ids are collected and de-duplicated so that names load in two queries, whatever the
        // number of schemes.
        var ledgerIds = schemes.Select(s => s.SupplierLedgerId).Distinct().ToList();
        var groupIds = schemes.Where(s => s.ItemGroupId.HasValue)
            .Select(s => s.ItemGroupId!.Value).Distinct().ToList();

        var names = await _db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == companyId && ledgerIds.Contains(l.Id))
            .ToDictionaryAsync(l => l.Id, l => l.Name, ct);
        var groups = await _db.StockItemGroups.AsNoTracking()
            .Where(g => g.CompanyId == companyId && groupIds.Contains(g.Id))
            .ToDictionaryAsync(g => g.Id, g => g.Name, ct);

        return schemes.Select(s => new SupplierSchemeDto(
            s.Id, s.Name, s.SupplierLedgerId,
            names.GetValueOrDefault(s.SupplierLedgerId) ?? "(supplier removed)",
            s.Brand, s.Period, s.Basis, s.ItemGroupId,
            s.ItemGroupId is { } gid ? groups.GetValueOrDefault(gid) : null,
            s.ValidFrom, s.ValidTo, SchemeJson.Read(s.SlabsJson), s.Notes, s.IsActive)).ToList();
    }

    private async Task CheckRefsAsync(Guid companyId, SaveSupplierSchemeInput i, CancellationToken ct)
    {
        if (!await _db.Ledgers.AnyAsync(l => l.CompanyId == companyId && l.Id == i.SupplierLedgerId, ct))
            throw new NotFoundException(nameof(Ledger), i.SupplierLedgerId);
        // A null or empty-Guid item group is taken as "no group" and skips the existence check.
        if (i.ItemGroupId is { } gid && gid != Guid.Empty &&
            !await _db.StockItemGroups.AnyAsync(x => x.CompanyId == companyId && x.Id == gid, ct))
            throw new NotFoundException(nameof(StockItemGroup), gid);
    }

    public async Task<SupplierSchemeDto> Handle(CreateSupplierSchemeCommand c, CancellationToken ct)
    {
        await CheckRefsAsync(c.CompanyId, c.Input, ct);
        var i = c.Input;
        // The constructor takes only part of the fields, so Update sets brand, item group, notes
        // and active flag too. It passes back the slab JSON the constructor already stored.
        var entity = new SupplierScheme(c.CompanyId, i.Name, i.SupplierLedgerId, i.Period, i.Basis,
            i.ValidFrom, i.ValidTo, System.Text.Json.JsonSerializer.Serialize(SchemeJson.Clean(i.Slabs), SchemeJson.Options));
        entity.Update(i.Name, i.SupplierLedgerId, i.Brand, i.Period, i.Basis, i.ItemGroupId,
            i.ValidFrom, i.ValidTo, entity.SlabsJson, i.Notes, i.IsActive);
        _db.SupplierSchemes.Add(entity);
        await _db.SaveChangesAsync(ct);
        // The mapping is given a one-element array, so index 0 is the saved scheme.
        return (await ToDtosAsync(c.CompanyId, new[] { entity }, ct))[0];
    }

    public async Task<SupplierSchemeDto> Handle(UpdateSupplierSchemeCommand c, CancellationToken ct)
    {
        // The company filter makes a scheme from another company report not-found, just as an
        // unknown id does.
        var e = await _db.SupplierSchemes.FirstOrDefaultAsync(x => x.CompanyId == c.CompanyId && x.Id == c.Id, ct)
            ?? throw new NotFoundException(nameof(SupplierScheme), c.Id);
        // Runs after the scheme lookup, so a missing scheme is reported before a bad ledger or
        // group.
        await CheckRefsAsync(c.CompanyId, c.Input, ct);
        var i = c.Input;
        e.Update(i.Name, i.SupplierLedgerId, i.Brand, i.Period, i.Basis, i.ItemGroupId,
            i.ValidFrom, i.ValidTo, System.Text.Json.JsonSerializer.Serialize(SchemeJson.Clean(i.Slabs), SchemeJson.Options), i.Notes, i.IsActive);
        await _db.SaveChangesAsync(ct);
        return (await ToDtosAsync(c.CompanyId, new[] { e }, ct))[0];
    }

    public async Task Handle(DeleteSupplierSchemeCommand c, CancellationToken ct)
    {
        // Same company-scoped lookup as update, so a delete cannot reach another company's scheme.
        var e = await _db.SupplierSchemes.FirstOrDefaultAsync(x => x.CompanyId == c.CompanyId && x.Id == c.Id, ct)
            ?? throw new NotFoundException(nameof(SupplierScheme), c.Id);
        _db.SupplierSchemes.Remove(e);
        await _db.SaveChangesAsync(ct);
    }
}
