using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.Services;

/// <summary>
/// Maps a branch voucher's MASTER NAMES (SPEC §7.3) onto HQ's own master
/// rows. Items and units are matched by name (items also by part number) and
/// created as minimal placeholders when missing; a missing ledger is created
/// only under an existing HQ group. A branch voucher type is mapped by
/// NAME + CATEGORY onto an HQ type, falling back to an HQ type of the same
/// category. Every master is written to the SAME context scope so the
/// whole voucher shares one transaction.
/// </summary>
public sealed class SyncMasterResolver
{
    private readonly IApplicationDbContext _db;
    private readonly Guid _companyId;

    private Dictionary<string, Ledger>? _ledgers;
    private Dictionary<string, AccountGroup>? _groups;
    private Dictionary<string, StockItem>? _itemsByName;
    private Dictionary<string, StockItem>? _itemsByPart;
    private Dictionary<string, UnitOfMeasure>? _units;
    private List<VoucherType>? _voucherTypes;

    public SyncMasterResolver(IApplicationDbContext db, Guid companyId)
    {
        _db = db;
        _companyId = companyId;
    }

    /// <summary>
    /// Call after the context's change tracker is cleared, so that no cached row points at a
    /// discarded placeholder.
    /// </summary>
    public void Reset()
    {
        _ledgers = null;
        _groups = null;
        _itemsByName = null;
        _itemsByPart = null;
        _units = null;
        _voucherTypes = null;
    }

    public async Task<VoucherType> VoucherTypeAsync(string name, VoucherCategory category, CancellationToken ct)
    {
        // Loaded once per cache lifetime; types created at HQ afterwards stay unseen until Reset.
        _voucherTypes ??= await _db.VoucherTypes.Where(t => t.CompanyId == _companyId).ToListAsync(ct);

        var key = SyncJson.NameKey(name);
        var match = _voucherTypes.FirstOrDefault(t =>
            t.Category == category && SyncJson.NameKey(t.Name) == key);
        if (match is not null)
            return match;

        // No HQ type with this exact name AND category: use an HQ type of the
        // same category, system-defined first — never auto-create a duplicate
        // (which would split period, register, stock-release and outstanding
        // behaviour).
        var system = _voucherTypes
            .Where(t => t.Category == category)
            .OrderByDescending(t => t.IsSystemDefined)
            .ThenBy(t => t.Name)
            .FirstOrDefault();
        return system
            ?? throw new SyncApplyException(
                $"HQ has no voucher type for '{name}' ({category}). Create a {category} voucher type at HQ, then press Retry.");
    }

    public async Task<Guid> LedgerAsync(string name, string? groupName, CancellationToken ct)
    {
        await LoadLedgersAsync(ct);
        var key = SyncJson.NameKey(name);
        // The ledger cache also holds placeholders added earlier on this context, so a second
        // reference in the same voucher reuses the row instead of adding a duplicate.
        if (_ledgers!.TryGetValue(key, out var existing))
            return existing.Id;

        if (string.IsNullOrWhiteSpace(groupName)
            || !_groups!.TryGetValue(SyncJson.NameKey(groupName), out var group))
        {
            // Without a known HQ group an unknown ledger is a hard error the
            // operator resolves by creating the ledger at HQ (SPEC §35.4).
            throw new SyncApplyException(
                $"Ledger '{name}' does not exist at HQ"
                + (string.IsNullOrWhiteSpace(groupName)
                    ? "."
                    : $" and its group '{groupName}' does not exist either.")
                + " Create the ledger at HQ (same name), then press Retry.");
        }

        // The placeholder takes its normal balance from the group and starts with zero opening.
        var placeholder = new Ledger(_companyId, name.Trim(), group.Id, 0m, group.NormalBalance);
        _db.Ledgers.Add(placeholder);
        _ledgers[key] = placeholder;
        return placeholder.Id;
    }

    /// <summary>Resolves an existing HQ ledger by name: null when the voucher
    /// references none or the ledger does not exist at HQ.</summary>
    public async Task<Guid?> OptionalLedgerAsync(string? name, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;
        await LoadLedgersAsync(ct);
        return _ledgers!.TryGetValue(SyncJson.NameKey(name), out var existing) ? existing.Id : null;
    }

    public async Task<Guid> StockItemAsync(SyncItemLine line, CancellationToken ct)
    {
        await LoadItemsAsync(ct);

        // A part-number match wins over a name match, so an item renamed at the branch still
        // resolves to the same HQ item.
        if (!string.IsNullOrWhiteSpace(line.PartNumber)
            && _itemsByPart!.TryGetValue(SyncJson.NameKey(line.PartNumber), out var byPart))
        {
            return byPart.Id;
        }

        var key = SyncJson.NameKey(line.ItemName);
        if (_itemsByName!.TryGetValue(key, out var existing))
            return existing.Id;

        // Unit resolution happens only when a new item has to be created; existing items keep
        // their own unit.
        var unitId = await UnitAsync(line.UnitSymbol, ct);
        var item = new StockItem(
            _companyId, line.ItemName.Trim(), unitId,
            salesRate: 0m, purchaseRate: 0m, openingStockQty: 0m, openingStockRate: 0m,
            hsnCode: line.HsnCode, gstRatePercent: line.GstRatePercent,
            partNumber: string.IsNullOrWhiteSpace(line.PartNumber) ? null : line.PartNumber.Trim());
        _db.StockItems.Add(item);
        _itemsByName[key] = item;
        if (!string.IsNullOrWhiteSpace(item.PartNumber))
            _itemsByPart![SyncJson.NameKey(item.PartNumber!)] = item;
        return item.Id;
    }

    public async Task<Guid> UnitAsync(string? symbol, CancellationToken ct)
    {
        if (_units is null)
        {
            var all = await _db.Units.Where(u => u.CompanyId == _companyId).ToListAsync(ct);
            // Units sharing a normalized symbol collapse to the first one loaded, so which
            // duplicate wins follows the query order.
            _units = all.GroupBy(u => SyncJson.NameKey(u.Symbol)).ToDictionary(g => g.Key, g => g.First());
        }

        // A blank symbol maps to NOS; the new unit uses the symbol as its name as well, with zero
        // decimal places.
        var s = string.IsNullOrWhiteSpace(symbol) ? "NOS" : symbol.Trim();
        var key = SyncJson.NameKey(s);
        if (_units.TryGetValue(key, out var existing))
            return existing.Id;

        var unit = new UnitOfMeasure(_companyId, s, s, decimalPlaces: 0);
        _db.Units.Add(unit);
        _units[key] = unit;
        return unit.Id;
    }

    private async Task LoadLedgersAsync(CancellationToken ct)
    {
        if (_ledgers is null)
        {
            var all = await _db.Ledgers.Where(l => l.CompanyId == _companyId).ToListAsync(ct);
            // Ledgers and groups whose names normalize to the same key collapse to the first one
            // loaded.
            _ledgers = all.GroupBy(l => SyncJson.NameKey(l.Name)).ToDictionary(g => g.Key, g => g.First());
        }

        if (_groups is null)
        {
            var all = await _db.AccountGroups.Where(g => g.CompanyId == _companyId).ToListAsync(ct);
            _groups = all.GroupBy(g => SyncJson.NameKey(g.Name)).ToDictionary(g => g.Key, g => g.First());
        }
    }

    private async Task LoadItemsAsync(CancellationToken ct)
    {
        // Both item maps are filled together, so a non-null name map means the part-number map is
        // loaded as well.
        if (_itemsByName is not null)
            return;

        var all = await _db.StockItems.Where(s => s.CompanyId == _companyId).ToListAsync(ct);
        _itemsByName = all.GroupBy(i => SyncJson.NameKey(i.Name)).ToDictionary(g => g.Key, g => g.First());
        _itemsByPart = all.Where(i => !string.IsNullOrWhiteSpace(i.PartNumber))
            .GroupBy(i => SyncJson.NameKey(i.PartNumber!)).ToDictionary(g => g.Key, g => g.First());
    }
}
