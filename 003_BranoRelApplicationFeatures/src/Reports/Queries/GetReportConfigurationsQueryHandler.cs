/*
 * Builds a company's report settings by merging a fixed, code-defined catalog of reports with any
 * rows that company has saved. Handle loads the company's saved configurations keyed by report
 * key. It collects the account and stock group ids those rows reference and resolves them to names
 * in at most two queries. It then turns every catalog entry, in catalog order, into a line that
 * carries both the saved values (null when unsaved) and the catalog defaults, so a caller can tell
 * an override from a default.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Entities.Reports;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

public class GetReportConfigurationsQueryHandler
    : IRequestHandler<GetReportConfigurationsQuery, ReportConfigurationsDto>
{
    // The canonical, ordered report catalog - identical on every company and NOT stored anywhere.
    public static readonly IReadOnlyList<(string ReportKey, string ReportName, string ScopeKind, string ScopeNote, int? DaysThreshold, decimal? GrowthPercent)> Catalog = new[]
    {
        ("TopReceivables",       "Top Receivables",                       "AccountGroup",          "Every Sundry Debtor ledger",        (int?)null, (decimal?)null),
        ("SalesPeriodMatrix",    "Actual Sales & Period Matrix",          "ItemGroup",             "Every stock item (all sales)",      (int?)null, (decimal?)null),
        ("TopCustomers",         "Top Customers (This Month and Year)",   "AccountGroup",          "Every Sundry Debtor ledger",        (int?)null, (decimal?)null),
        ("TopMovingItems",       "Top Moving Items",                      "ItemGroup",             "Every stock item under Stock Group",(int?)null, (decimal?)null),
        ("TopSuppliers",         "Top Ten Supplier",                      "AccountGroup",          "Every Sundry Creditor ledger",      (int?)null, (decimal?)null),
        ("TopPayables",          "Top Payables (Creditor Balances)",      "AccountGroup",          "Every Sundry Creditor ledger",      (int?)null, (decimal?)null),
        ("KeyMaterialSupplier",  "Key Material Supplier",                 "ItemGroup",             "Not configured - report shows nothing until a raw material/key item Stock Group is picked", (int?)null, (decimal?)null),
        ("BadDebtor",            "Bad Debtor",                            "AccountGroupAndDays",   "Every Sundry Debtor ledger; no Debit or Credit activity in the last 90 days, with a balance still receivable", 90, (decimal?)null),
        ("LoanDetails",          "Loan Details",                          "AccountGroup",          "Loans (Liability) and its subgroups", (int?)null, (decimal?)null),
        ("DealerQtySalesAnalysis","Dealer Qty Sales Analysis",             "AccountGroupItemGroupAndGrowth", "Not configured - the report opens empty until a Dealer / Party Group and an Item Group are picked; Growth Assumption defaults to +15%", (int?)null, 15m),
        ("GpPlReport",           "GP PL Report (7A GP%)",                 "ItemGroup",             "All inventory items (or select configured Item Group)", (int?)null, (decimal?)null),
    };

    // Bad Debtor's default minimum-amount threshold - the one catalog report whose
    // threshold pre-populates rather than starting blank.
    public static readonly IReadOnlyDictionary<string, decimal> DefaultMinAmounts = new Dictionary<string, decimal>
    {
        ["BadDebtor"] = 100,
    };

    private readonly IApplicationDbContext _db;

    public GetReportConfigurationsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<ReportConfigurationsDto> Handle(GetReportConfigurationsQuery request, CancellationToken cancellationToken)
    {
        // Keyed by ReportKey so each catalog entry can look up its row; ToDictionaryAsync throws
        // if two saved rows of the company share a key. Rows whose key is not in Catalog are
        // loaded but never reach the output.
        var saved = await _db.ReportConfigurations
            .AsNoTracking()
            .Where(c => c.CompanyId == request.CompanyId)
            .ToDictionaryAsync(c => c.ReportKey, cancellationToken);

        // Resolve the saved AccountGroup/ItemGroup ids to display-only names - one batched query per kind,
        // not one per configured line.
        var accountGroupIds = saved.Values.Select(c => c.AccountGroupId).Where(id => id.HasValue).Select(id => id!.Value).Distinct().ToList();
        // Distinct means two reports pointing at the same group put only one id into the Contains
        // filter.
        var itemGroupIds = saved.Values.Select(c => c.ItemGroupId).Where(id => id.HasValue).Select(id => id!.Value).Distinct().ToList();

        // An empty id list skips the database round trip and yields an empty map, so every name
        // below resolves to null.
        var accountGroupNames = accountGroupIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.AccountGroups.AsNoTracking()
                .Where(g => accountGroupIds.Contains(g.Id))
                .ToDictionaryAsync(g => g.Id, g => g.Name, cancellationToken);
        var itemGroupNames = itemGroupIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.StockItemGroups.AsNoTracking()
                .Where(g => itemGroupIds.Contains(g.Id))
                .ToDictionaryAsync(g => g.Id, g => g.Name, cancellationToken);

        // The output always has one line per Catalog entry, eleven in catalog order, whether or
        // not anything is saved.
        var lines = Catalog.Select(c =>
        {
            // row stays null when the company never saved this report, which makes every saved
            // field null while the Default fields still come from the catalog; for example, an
            // unsaved BadDebtor gives DaysThreshold null, DefaultDaysValue 90, MinAmount null and
            // DefaultMinAmount 100.
            saved.TryGetValue(c.ReportKey, out var row);
            // A name stays null if the id is unset or no group with that id was found, while the
            // id itself is still returned.
            var accountGroupName = row?.AccountGroupId is Guid agId ? accountGroupNames.GetValueOrDefault(agId) : null;
            var itemGroupName = row?.ItemGroupId is Guid igId ? itemGroupNames.GetValueOrDefault(igId) : null;

            // Only DefaultMinAmounts supplies a minimum-amount default, so every report except
            // BadDebtor gets null; DealerQtySalesAnalysis is the only catalog entry with a growth
            // default, 15.
            return new ReportConfigurationLineDto(
                ReportKey: c.ReportKey,
                DisplayName: c.ReportName,
                ScopeType: c.ScopeKind,
                DefaultDescription: c.ScopeNote,
                AccountGroupId: row?.AccountGroupId,
                ItemGroupId: row?.ItemGroupId,
                AccountGroupName: accountGroupName,
                ItemGroupName: itemGroupName,
                DaysThreshold: row?.DaysThreshold,
                DefaultDaysValue: c.DaysThreshold,
                GrowthPercent: row?.GrowthPercent,
                DefaultGrowthPercent: c.GrowthPercent,
                MinAmount: row?.MinAmount,
                DefaultMinAmount: DefaultMinAmounts.TryGetValue(c.ReportKey, out var minAmt) ? minAmt : (decimal?)null);
        }).ToList();

        return new ReportConfigurationsDto(lines);
    }
}
