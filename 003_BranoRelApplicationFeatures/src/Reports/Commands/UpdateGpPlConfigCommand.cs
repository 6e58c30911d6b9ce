using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Reports;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace BranoRel.Application.Features.Reports.Commands;

/// <summary>
/// Returns true once saved; head keys missing from the catalog are skipped without error.
/// </summary>
public record UpdateGpPlConfigCommand(Guid CompanyId, IReadOnlyList<UpdateGpPlHeadConfigRequest> Heads)
    : IRequest<bool>, ICompanyScopedRequest;

public class UpdateGpPlConfigCommandHandler(IApplicationDbContext db) : IRequestHandler<UpdateGpPlConfigCommand, bool>
{
    public async Task<bool> Handle(UpdateGpPlConfigCommand request, CancellationToken cancellationToken)
    {
        // Keyed by HeadKey, so at most one saved configuration per head is assumed for a company;
        // a duplicate key would make ToDictionaryAsync throw.
        var existing = await db.GpPlHeadConfigurations
            .Where(c => c.CompanyId == request.CompanyId)
            .ToDictionaryAsync(c => c.HeadKey, cancellationToken);
        var catalog = GpPlCatalog.Items.ToDictionary(i => i.Key);

        foreach (var req in request.Heads)
        {
            if (!catalog.TryGetValue(req.HeadKey, out var meta))
                continue;
            // Calculated rows (e.g. Gross Profit / Net Profit) derive their value from other
            // heads — they cannot accept group/ledger mapping, so empty mappings are persisted.
            // TotalSales is the exception: it is mapped like any other top row.
            var isCalculatedRow = meta.IsCalculated && req.HeadKey != "TotalSales";
            // Exclusions win over inclusions: a ledger listed in both is dropped from LedgerIds,
            // e.g. included {A,B} with excluded {B} saves only [A].
            var excludedIds = (req.ExcludedLedgerIds ?? [])
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();
            // Empty Guids are not filtered from the included ledgers, unlike exclusions and item
            // groups.
            var ledgerIds = (req.LedgerIds ?? [])
                .Where(id => !excludedIds.Contains(id))
                .Distinct()
                .ToList();

            // Account group ids are stored as sent, without removing duplicates or empty Guids.
            var groupsJson = isCalculatedRow ? "[]" : JsonSerializer.Serialize(req.AccountGroupIds ?? []);
            var ledgersJson = isCalculatedRow ? "[]" : JsonSerializer.Serialize(ledgerIds);
            // For normal heads the saved exceptions are written whenever they were supplied;
            // a missing list is kept as null.
            var excludeJson = isCalculatedRow
                ? "[]"
                : (req.ExcludedLedgerIds is null ? null : JsonSerializer.Serialize(excludedIds));

            // Optional stock-item group rollup on the row. Like accounting ledgers, a calculated
            // row never gets item mapping.
            var itemGroupIds = isCalculatedRow
                ? new List<Guid>()
                : (req.ItemGroupIds ?? [])
                    .Where(id => id != Guid.Empty)
                    .Distinct()
                    .ToList();
            // Excluded item groups are not subtracted from the included ones, unlike ledgers.
            var excludedItemGroupIds = isCalculatedRow
                ? new List<Guid>()
                : (req.ExcludedItemGroupIds ?? [])
                    .Where(id => id != Guid.Empty)
                    .Distinct()
                    .ToList();
            var itemGroupsJson = isCalculatedRow
                ? "[]"
                : JsonSerializer.Serialize(itemGroupIds);
            var excludedItemGroupsJson = isCalculatedRow
                ? "[]"
                : JsonSerializer.Serialize(excludedItemGroupIds);

            // Heads not sent in the request keep their saved mapping; only the listed heads
            // change.
            if (existing.TryGetValue(req.HeadKey, out var row))
            {
                // Preserve the operator's saved display Name; only the mapping is updated.
                row.UpdateMapping(
                    groupsJson, ledgersJson,
                    req.CalculationLogicNote,
                    excludeJson, itemGroupsJson, excludedItemGroupsJson);
            }
            else
            {
                // A new row takes its name, section and order from the catalog; a missing
                // exclusion list is stored as "[]" since only updates keep it null.
                var cfg = new GpPlHeadConfiguration(
                    request.CompanyId,
                    req.HeadKey,
                    meta.Name,
                    meta.Section,
                    groupsJson,
                    ledgersJson,
                    req.CalculationLogicNote ?? meta.CalculationLogic,
                    meta.DisplayOrder,
                    excludeJson ?? "[]",
                    itemGroupsJson,
                    excludedItemGroupsJson);
                db.GpPlHeadConfigurations.Add(cfg);
            }
        }

        // All heads are written in one SaveChanges, so a failure leaves none of them changed.
        await db.SaveChangesAsync(cancellationToken);
        return true;
    }
}
