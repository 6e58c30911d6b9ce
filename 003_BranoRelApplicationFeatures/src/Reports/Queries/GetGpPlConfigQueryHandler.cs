/*
 * Builds the per-company GP/P&L head configuration list: every head in GpPlCatalog.Items becomes
 * one GpPlHeadConfigDto, merged with the company's saved GpPlHeadConfigurations row when the head
 * is assignable. Saved id lists are stored as JSON, parsed by DeserializeGuids, and paired with
 * display names from the company's account groups, active ledgers and stock item groups.
 * GpPlHeadMapper.Resolve supplies default mapping notes, which are attached only to assignable
 * heads that have no saved group or ledger assignment. The result is sorted by display order.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Entities.Reports;
using Microsoft.EntityFrameworkCore;
using MediatR;
using System.Text.Json;

namespace BranoRel.Application.Features.Reports.Queries;

public class GetGpPlConfigQueryHandler : IRequestHandler<GetGpPlConfigQuery, IReadOnlyList<GpPlHeadConfigDto>>
{
    private readonly IApplicationDbContext _db;

    public GetGpPlConfigQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<IReadOnlyList<GpPlHeadConfigDto>> Handle(GetGpPlConfigQuery request, CancellationToken cancellationToken)
    {
        // Keyed by HeadKey, so two saved rows with the same key for one company make
        // ToDictionaryAsync throw.
        var savedConfigs = await _db.GpPlHeadConfigurations
            .AsNoTracking()
            .Where(c => c.CompanyId == request.CompanyId)
            .ToDictionaryAsync(c => c.HeadKey, cancellationToken);


        var accountGroups = await _db.AccountGroups
            .AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);

        // Only active ledgers are loaded, so a saved id of an inactive ledger later shows as its
        // raw Guid text instead of a name.
        var ledgers = await _db.Ledgers
            .AsNoTracking()
            .Where(l => l.CompanyId == request.CompanyId && l.IsActive)
            .ToListAsync(cancellationToken);

        // Stock item groups, for group-based P&L assignment (ItemGroupIds).
        var stockGroups = await _db.StockItemGroups
            .AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);

        // Lookup tables for turning saved ids into display names in the loop below.
        var groupsById = accountGroups.ToDictionary(g => g.Id);
        var ledgersById = ledgers.ToDictionary(l => l.Id);
        var stockGroupsById = stockGroups.ToDictionary(g => g.Id);

        var items = new List<GpPlHeadConfigDto>();
        var defaultAssignments = GpPlHeadMapper.Resolve(accountGroups, ledgers, savedConfigs).DefaultNotes;

        foreach (var catalogItem in GpPlCatalog.Items)
        {
            // Calculated report lines are never account-mapped,
            // except the TotalSales line.
            var isAssignable = !catalogItem.IsCalculated
                || catalogItem.Key == "TotalSales";

            // Counts only account group and ledger ids. A saved row holding just ItemGroupIds
            // leaves this false, so the default mapping note is still shown.
            var hasSavedAssignment = isAssignable
                && savedConfigs.TryGetValue(catalogItem.Key, out var savedAssignment)
                && (DeserializeGuids(savedAssignment.AccountGroupIdsJson).Count > 0
                    || DeserializeGuids(savedAssignment.LedgerIdsJson).Count > 0);

            var logicNote = catalogItem.CalculationLogic;
            List<Guid> groupIds;
            List<Guid> ledgerIds;
            List<Guid> excludedLedgerIds;
            List<Guid> itemGroupIds;
            List<Guid> excludedItemGroupIds;

            // Calculated heads other than TotalSales get empty lists and the catalog logic note
            // even if a saved row exists for them.
            if (isAssignable && savedConfigs.TryGetValue(catalogItem.Key, out var savedConfig))
            {
                groupIds = DeserializeGuids(savedConfig.AccountGroupIdsJson);
                ledgerIds = DeserializeGuids(savedConfig.LedgerIdsJson);
                excludedLedgerIds = DeserializeGuids(savedConfig.ExcludedLedgerIdsJson);
                itemGroupIds = DeserializeGuids(savedConfig.ItemGroupIdsJson);
                excludedItemGroupIds = DeserializeGuids(savedConfig.ExcludedItemGroupIdsJson);
                // A blank saved note keeps the catalog's CalculationLogic rather than clearing it.
                if (!string.IsNullOrWhiteSpace(savedConfig.CalculationLogicNote))
                {
                    logicNote = savedConfig.CalculationLogicNote;
                }
            }
            else
            {
                groupIds = new List<Guid>();
                ledgerIds = new List<Guid>();
                excludedLedgerIds = new List<Guid>();
                itemGroupIds = new List<Guid>();
                excludedItemGroupIds = new List<Guid>();
            }

            // An id with no matching row falls back to its Guid string, so every name list stays
            // the same length and order as its id list.
            var assignedGroupNames = groupIds
                .Select(id => groupsById.TryGetValue(id, out var g) ? g.Name : id.ToString())
                .ToList();

            var assignedLedgerNames = ledgerIds
                .Select(id => ledgersById.TryGetValue(id, out var l) ? l.Name : id.ToString())
                .ToList();

            var excludedLedgerNames = excludedLedgerIds
                .Select(id => ledgersById.TryGetValue(id, out var l) ? l.Name : id.ToString())
                .ToList();

            var itemGroupNames = itemGroupIds
                .Select(id => stockGroupsById.TryGetValue(id, out var g) ? g.Name : id.ToString())
                .ToList();

            var excludedItemGroupNames = excludedItemGroupIds
                .Select(id => stockGroupsById.TryGetValue(id, out var g) ? g.Name : id.ToString())
                .ToList();

            items.Add(new GpPlHeadConfigDto(
                catalogItem.Key,
                catalogItem.Name,
                catalogItem.Section,
                logicNote,
                catalogItem.DisplayOrder,
                isAssignable,
                groupIds,
                assignedGroupNames,
                ledgerIds,
                assignedLedgerNames,
                excludedLedgerIds,
                excludedLedgerNames,
                itemGroupIds,
                itemGroupNames,
                excludedItemGroupIds,
                excludedItemGroupNames,
                DefaultMappingNote: isAssignable && !hasSavedAssignment
                    && defaultAssignments.TryGetValue(catalogItem.Key, out var note) ? note : null));
        }

        // OrderBy is stable, so heads with equal DisplayOrder keep their catalog order.
        return items.OrderBy(r => r.DisplayOrder).ToList();
    }

    /// <summary>
    /// Returns a new list on every call. Null, whitespace, the JSON literal null and malformed JSON
    /// all yield an empty list rather than an exception.
    /// </summary>
    private static List<Guid> DeserializeGuids(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new List<Guid>();
        try
        {
            return JsonSerializer.Deserialize<List<Guid>>(json) ?? new List<Guid>();
        }
        catch { return new List<Guid>(); }
    }
}
