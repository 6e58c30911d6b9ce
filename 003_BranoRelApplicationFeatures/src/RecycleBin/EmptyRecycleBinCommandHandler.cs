using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.RecycleBin.Commands;
using BranoRel.Application.Features.RecycleBin.Dtos;
using BranoRel.Domain.Entities;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.RecycleBin;

/// <summary>
/// Permanently removes every eligible deleted record of a company at once —
/// the "Empty recycle bin" action. Vouchers go through the voucher purge,
/// the other kinds through the shared master purge.
/// <para>
/// Items blocked by a reference are skipped, not failed: the result reports
/// how many vouchers and masters were purged and lists each kept item with
/// the reason it was kept.
/// </para>
/// </summary>
public class EmptyRecycleBinCommandHandler : IRequestHandler<EmptyRecycleBinCommand, EmptyRecycleBinResultDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _user;

    public EmptyRecycleBinCommandHandler(IApplicationDbContext db, ICurrentUserService user)
    {
        _db = db;
        _user = user;
    }

    /// <summary>Test seam: when set, replaces the actual purge call.</summary>
    internal Func<string, Guid, Task>? RemoveOverride { get; set; }

    public async Task<EmptyRecycleBinResultDto> Handle(EmptyRecycleBinCommand request, CancellationToken ct)
    {
        var kept = new List<RecycleBinKeptDto>();
        var universe = new HashSet<Guid>(); // ids purged (or confirmed purgeable)
        int purgedVouchers = 0, purgedMasters = 0;

        // Vouchers first: their lines reference the items and ledgers
        // purged below.
        var vouchers = await _db.Vouchers.AsNoTracking().IgnoreQueryFilters()
            .Where(v => v.CompanyId == request.CompanyId && v.IsDeleted).ToListAsync(ct);
        foreach (var v in vouchers)
        {
            // The shared policy the per-kind voucher purge uses.
            var refusal = await PurgeVoucherCommandHandler.RefusalAsync(_db, v, ct);
            if (refusal is not null)
            {
                // A kept voucher never enters the universe, so any ledger or stock item on its
                // lines stays refused.
                kept.Add(new RecycleBinKeptDto("voucher", "voucher", v.Id, v.VoucherNumber, refusal));
                continue;
            }
            if (!request.DryRun)
            {
                try
                {
                    // The override replaces the real purge, and success is still counted as a
                    // purge.
                    if (RemoveOverride is not null) await RemoveOverride("voucher", v.Id);
                    else await PurgeVoucherCommandHandler.ExecuteAsync(_db, _user, request.CompanyId, v, ct);
                }
                catch (Exception ex) when (ex is ConflictException or DbUpdateException)
                { kept.Add(new RecycleBinKeptDto("voucher", "voucher", v.Id, v.VoucherNumber, ex.Message)); continue; }
            }
            // This is reached in dry runs too. Vouchers counted here free the ledgers and stock
            // items on their lines in the checks below.
            universe.Add(v.Id);
            purgedVouchers++;
        }

        // Stock items and ledgers first, then the group-like kinds; all go
        // through the same rounds below.
        var deleted = await MasterRecycleBin.DeletedAsync(_db, request.CompanyId, ct);
        var ledgers = await _db.Ledgers.AsNoTracking().IgnoreQueryFilters()
            .Where(l => l.CompanyId == request.CompanyId && l.IsDeleted)
            .Select(l => new { l.Id, Name = l.Name }).ToListAsync(ct);

        // Stock items and ledgers come before the group-like kinds. Within a single round their
        // ids are then already in the universe when a parent group, category or unit is checked.
        List<(string Kind, Guid Id, string Name)> pending = deleted.Where(m => m.Kind == "stockItem").Select(m => (m.Kind, m.Id, m.Name))
            .Concat(ledgers.Select(l => ("ledger", l.Id, l.Name)))
            .Concat(deleted.Where(m => m.Kind is "stockGroup" or "stockCategory" or "accountGroup" or "unit")
                .Select(m => (m.Kind, m.Id, m.Name)))
            .ToList();

        // Several rounds: a parent can become purgeable once the records
        // under it are gone. Stop when a round removes nothing.
        const int MaxRounds = 6;
        // There are at most six rounds. A chain of parents deeper than the rounds allow stays
        // pending and is reported as kept.
        for (int round = 0; round < MaxRounds && pending.Count > 0; round++)
        {
            var retry = new List<(string Kind, Guid Id, string Name)>();
            bool removedAny = false;
            foreach (var u in pending)
            {
                // In a dry run the universe also holds ids that were only confirmed purgeable.
                // Later checks treat those as gone, so the report matches what a real run would
                // do.
                var refusal = await RefusalConsideringRemovedAsync(request.CompanyId, u.Kind, u.Id, universe, ct);
                if (refusal is not null) { retry.Add(u); continue; }
                if (!request.DryRun)
                {
                    try
                    {
                        // Only ConflictException is caught here. Any other failure ends the whole
                        // run, and the masters already purged are not reported.
                        if (RemoveOverride is not null) await RemoveOverride(u.Kind, u.Id);
                        else await MasterRecycleBin.ExecutePurgeAsync(_db, _user, request.CompanyId, u.Kind, u.Id, u.Name, ct);
                    }
                    catch (ConflictException ex)
                    { kept.Add(new RecycleBinKeptDto(u.Kind, RecycleKinds.Label(u.Kind), u.Id, u.Name, ex.Message)); continue; }
                }
                universe.Add(u.Id);
                purgedMasters++;
                removedAny = true;
            }
            // Only refused items are retried. Items whose purge threw a ConflictException are
            // already in kept and are not tried again.
            pending = retry;
            // If a round removes nothing, the universe did not change, so every later round would
            // refuse the same items.
            if (!removedAny) break;
        }

        // Whatever is still refused is reported as kept, with a fresh reason.
        foreach (var u in pending)
        {
            // This is checked again against the final universe. If no refusal remains, because the
            // round limit stopped the loop before the item's turn, it is reported with the generic
            // "Kept." reason.
            var refusal = await RefusalConsideringRemovedAsync(request.CompanyId, u.Kind, u.Id, universe, ct);
            kept.Add(new RecycleBinKeptDto(u.Kind, RecycleKinds.Label(u.Kind), u.Id, u.Name, refusal ?? "Kept."));
        }

        // In a dry run the counts are what would be purged. Nothing is written.
        return new EmptyRecycleBinResultDto(request.DryRun, purgedVouchers, purgedMasters, kept);
    }

    /// <summary>Refusal from the shared purge check, unless every reference
    /// it could stem from points at a record already purged in this run.
    /// Unknown kinds keep the refusal.</summary>
    private async Task<string?> RefusalConsideringRemovedAsync(Guid companyId, string kind, Guid id,
        HashSet<Guid> removed, CancellationToken ct)
    {
        var refusal = await MasterRecycleBin.PurgeRefusalAsync(_db, companyId, kind, id, ct);
        // With nothing purged yet in this run, no reference can have gone away, so the shared
        // refusal stands without the extra queries.
        if (refusal is null || removed.Count == 0) return refusal;
        // Each branch repeats the reference checks but ignores rows that belong to records in the
        // universe. Default-ledger, bill-of-materials, price-list and system-defined checks take
        // no account of the universe, so those refusals always stand.
        return kind switch
        {
            "ledger" => await _db.VoucherLines.AsNoTracking().IgnoreQueryFilters()
                    .AnyAsync(l => l.LedgerId == id && !removed.Contains(l.VoucherId), ct)
                || await _db.Vouchers.AsNoTracking().IgnoreQueryFilters()
                    .AnyAsync(v => v.PartyLedgerId == id && !removed.Contains(v.Id), ct)
                || await _db.VoucherTypes.AsNoTracking().IgnoreQueryFilters()
                    .AnyAsync(t => t.DefaultLedgerId == id, ct) ? refusal : null,
            "stockItem" => await _db.VoucherItemLines.AsNoTracking().IgnoreQueryFilters()
                    .AnyAsync(l => l.StockItemId == id && !removed.Contains(l.VoucherId), ct)
                || await _db.BillOfMaterials.AsNoTracking().IgnoreQueryFilters()
                    .AnyAsync(b => b.StockItemId == id, ct)
                || await _db.BillOfMaterialComponents.AsNoTracking().IgnoreQueryFilters()
                    .AnyAsync(c => c.ComponentStockItemId == id, ct)
                || await _db.PriceListItems.AsNoTracking().IgnoreQueryFilters()
                    .AnyAsync(p => p.StockItemId == id, ct) ? refusal : null,
            "stockGroup" => await _db.StockItems.AsNoTracking().IgnoreQueryFilters()
                    .AnyAsync(s => s.ItemGroupId == id && !removed.Contains(s.Id), ct)
                || await _db.StockItemGroups.AsNoTracking().IgnoreQueryFilters()
                    .AnyAsync(g => g.ParentGroupId == id && !removed.Contains(g.Id), ct) ? refusal : null,
            "stockCategory" => await _db.StockItems.AsNoTracking().IgnoreQueryFilters()
                    .AnyAsync(s => s.StockCategoryId == id && !removed.Contains(s.Id), ct)
                || await _db.StockCategories.AsNoTracking().IgnoreQueryFilters()
                    .AnyAsync(c => c.ParentCategoryId == id && !removed.Contains(c.Id), ct) ? refusal : null,
            "accountGroup" => await _db.AccountGroups.AsNoTracking().IgnoreQueryFilters()
                    .AnyAsync(g => g.Id == id && g.IsSystemDefined, ct)
                || await _db.Ledgers.AsNoTracking().IgnoreQueryFilters()
                    .AnyAsync(l => l.AccountGroupId == id && !removed.Contains(l.Id), ct)
                || await _db.AccountGroups.AsNoTracking().IgnoreQueryFilters()
                    .AnyAsync(g => g.ParentGroupId == id && !removed.Contains(g.Id), ct) ? refusal : null,
            "unit" => await _db.StockItems.AsNoTracking().IgnoreQueryFilters()
                .AnyAsync(s => (s.UnitId == id || s.AlternateUnitId == id) && !removed.Contains(s.Id), ct) ? refusal : null,
            _ => refusal, // unknown kind: keep the conservative refusal
        };
    }
}
