/*
 * Builds the master part of a Tally XML import for one company and returns it with the company
 * name the importer should use. Each account group, stock group, unit, ledger and stock item
 * becomes its own TALLYMESSAGE string, added in that order. Groups and stock groups are sorted by
 * depth in their parent chain, so a parent's message always comes before its children's. When
 * withoutInventory is true, the stock group, unit and stock item queries are skipped, so only
 * groups and ledgers are emitted. All reads use no-tracking queries on the class's shared _db
 * context, and names pass through the class's Escape helper before being placed in XML.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using BranoRel.Application.Features.Reports.Common;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Infrastructure.Services;

public partial class TallyXmlExportService : ITallyXmlExportService
{
    /// <summary>
    /// Returns the resolved company name and the record list; the list is empty when the company
    /// has no groups, ledgers or inventory, and a missing company row only changes the name
    /// fallback.
    /// </summary>
    public async Task<(string CompanyName, List<string> MasterRecords)> BuildMasterMessagesAsync(Guid companyId, bool withoutInventory, CancellationToken ct = default, TallyExportScope? exportScope = null)
    {
        // Only used for the name fallback below; nothing else depends on this row existing.
        var company = await _db.Companies.AsNoTracking().FirstOrDefaultAsync(c => c.Id == companyId, ct);
        var scope = await _db.TallySyncConfigurations.AsNoTracking().FirstOrDefaultAsync(c => c.CompanyId == companyId, ct);

        // The export scope's company name wins, then the configured importer company name, after
        // trimming; otherwise the company's own name is used, and "Company" if the row is missing.
        string importerCompanyName = string.IsNullOrWhiteSpace(exportScope?.TallyCompanyName)
            ? (string.IsNullOrWhiteSpace(scope?.TallyCompanyName) ? (company?.Name ?? "Company") : scope.TallyCompanyName.Trim())
            : exportScope.TallyCompanyName.Trim();

        // Load all groups so we can resolve parents
        var allGroups = await _db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == companyId)
            .ToListAsync(ct);

        // AccountGroup is included so each ledger's PARENT can be read from the loaded navigation
        // without extra queries.
        var ledgers = await _db.Ledgers
            .AsNoTracking()
            .Include(l => l.AccountGroup)
            .Where(l => l.CompanyId == companyId)
            .ToListAsync(ct);

        // Built from every group, including the system ones left out of the export, so a custom
        // group under a built-in parent still gets that parent's name in its PARENT element.
        var groupMap = allGroups.ToDictionary(g => g.Id, g => g.Name.Trim());

        // Build depth map so parents are built before children
        var druedgroups = allGroups.Where(g => !g.IsSystemDefined && (!BuiltInSystemGroups.Contains(g.Name.Trim()) || g.ParentGroupId != null)).ToList();
        // Cache of depth per group id, filled by ComputeDepth; the filter above keeps non-system
        // groups unless their trimmed name is a built-in one with no parent.
        var groupDepth = new Dictionary<Guid, int>();

        // Depth is the parent's depth plus one, and a root or unknown group is 0, so for A (root),
        // B under A and C under B, C gets 2; ancestors are cached and computed once.
        int ComputeDepth(Guid id, HashSet<Guid> visiting)
        {
            if (groupDepth.TryGetValue(id, out var cached)) return cached;
            // On a cycle the group reached twice gets 0 for now; for A→B→A started at A, the inner
            // A gets 0 and B gets 1, then A is overwritten with 2 on unwind.
            if (!visiting.Add(id)) { groupDepth[id] = 0; return 0; } // cycle guard

            var g = allGroups.FirstOrDefault(x => x.Id == id);
            // Depth is measured across all loaded groups, so a group under an exported or
            // unexported system group still counts 1.
            if (g == null || g.ParentGroupId == null) { groupDepth[id] = 0; return 0; }

            var d = ComputeDepth(g.ParentGroupId.Value, visiting) + 1;
            groupDepth[id] = d;
            return d;
        }

        // Each start gets a fresh visiting set so the cycle guard only sees the current chain; the
        // shared cache stops repeated work.
        foreach (var g in druedgroups) ComputeDepth(g.Id, new HashSet<Guid>());
        // Ties at the same depth are broken by trimmed name, giving a stable order for groups.
        var orderedGroups = druedgroups.OrderBy(g => groupDepth.GetValueOrDefault(g.Id)).ThenBy(g => g.Name.Trim()).ToList();

        // Empty lists instead of queries when inventory is excluded make every inventory loop
        // below emit nothing.
        List<BranoRel.Domain.Entities.Inventory.StockItemGroup> stockGroups =
            withoutInventory
                ? new List<BranoRel.Domain.Entities.Inventory.StockItemGroup>()
                : await _db.StockItemGroups
                    .AsNoTracking()
                    .Where(g => g.CompanyId == companyId)
                    .ToListAsync(ct);

        List<UnitOfMeasure> units =
            withoutInventory
                ? new List<UnitOfMeasure>()
                : await _db.Units
                    .AsNoTracking()
                    .Where(u => u.CompanyId == companyId)
                    .ToListAsync(ct);

        List<StockItem> stockItems =
            withoutInventory
                ? new List<StockItem>()
                : await _db.StockItems
                    .AsNoTracking()
                    .Include(s => s.Unit)
                    .Include(s => s.ItemGroup)
                    .Where(s => s.CompanyId == companyId)
                    .ToListAsync(ct);

        // StockItemGroup parent map
        var stockGroupMap = stockGroups.ToDictionary(g => g.Id, g => g.Name.Trim());
        // A stock group named Primary, in any case, is never emitted; its children are written
        // with no PARENT element.
        var nonPrimaryStockGroups = stockGroups
            .Where(sg => !sg.Name.Trim().Equals("Primary", StringComparison.OrdinalIgnoreCase))
            .ToList();
        var stockGroupDepth = new Dictionary<Guid, int>();

        // Same depth rule and cycle guard as ComputeDepth, but over stockGroups, which still
        // includes Primary, so a child of Primary has depth 1.
        int ComputeStockGroupDepth(Guid id, HashSet<Guid> visiting)
        {
            if (stockGroupDepth.TryGetValue(id, out var cached)) return cached;
            if (!visiting.Add(id)) { stockGroupDepth[id] = 0; return 0; }
            var g = stockGroups.FirstOrDefault(x => x.Id == id);
            if (g == null || g.ParentGroupId == null) { stockGroupDepth[id] = 0; return 0; }
            var d = ComputeStockGroupDepth(g.ParentGroupId.Value, visiting) + 1;
            stockGroupDepth[id] = d;
            return d;
        }
        foreach (var sg in nonPrimaryStockGroups) ComputeStockGroupDepth(sg.Id, new HashSet<Guid>());
        var orderedStockGroups = nonPrimaryStockGroups.OrderBy(g => stockGroupDepth.GetValueOrDefault(g.Id)).ThenBy(g => g.Name.Trim()).ToList();

        var records = new List<string>();

        // 1. Create account groups first
        foreach (var g in orderedGroups)
        {
            var groupName = g.Name.Trim();

            string parentName;
            // The parent's name is used only if its id is among the loaded groups; otherwise the
            // nature decides.
            if (g.ParentGroupId.HasValue && groupMap.TryGetValue(g.ParentGroupId.Value, out var resolvedParent))
            {
                parentName = resolvedParent;
            }
            else
            {
                // Example: an Income group with no parent is placed under Direct Incomes; any
                // unlisted nature falls to Primary.
                parentName = g.Nature switch
                {
                    GroupNature.Asset => "Current Assets",
                    GroupNature.Liability => "Current Liabilities",
                    GroupNature.Income => "Direct Incomes",
                    GroupNature.Expense => "Indirect Expenses",
                    _ => "Primary"
                };
            }

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("        <TALLYMESSAGE xmlns:UDF=\"TallyUDF\">");
            sb.AppendLine($"          <GROUP NAME=\"{Escape(groupName)}\" ACTION=\"Create\">");
            sb.AppendLine("            <NAME.LIST>");
            sb.AppendLine($"              <NAME>{Escape(groupName)}</NAME>");
            sb.AppendLine("            </NAME.LIST>");
            sb.AppendLine($"            <PARENT>{Escape(parentName)}</PARENT>");
            sb.AppendLine("            <ISSUBLEDGER>No</ISSUBLEDGER>");
            sb.AppendLine("            <ISBILLWISEON>No</ISBILLWISEON>");
            sb.AppendLine("            <ISCOSTCENTRESON>No</ISCOSTCENTRESON>");
            sb.AppendLine("          </GROUP>");
            sb.AppendLine("        </TALLYMESSAGE>");
            records.Add(sb.ToString());
        }

        // 1.5. Create stock item groups (shared across all stock items)
        foreach (var sg in orderedStockGroups)
        {
            var groupName = sg.Name.Trim();
            // A PARENT is written only when the parent is known and not Primary; a group whose
            // parent id is missing from the map is emitted as top level.
            var isChild = sg.ParentGroupId != null
                && stockGroupMap.TryGetValue(sg.ParentGroupId.Value, out var groupParent)
                && !groupParent.Equals("Primary", StringComparison.OrdinalIgnoreCase);

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("        <TALLYMESSAGE xmlns:UDF=\"TallyUDF\">");
            sb.AppendLine($"          <STOCKGROUP NAME=\"{Escape(groupName)}\" ACTION=\"Create\">");
            sb.AppendLine("            <NAME.LIST>");
            sb.AppendLine($"              <NAME>{Escape(groupName)}</NAME>");
            sb.AppendLine("            </NAME.LIST>");
            if (isChild)
                sb.AppendLine($"            <PARENT>{Escape(stockGroupMap[sg.ParentGroupId!.Value])}</PARENT>");
            sb.AppendLine("            <ISADDABLE>Yes</ISADDABLE>");
            sb.AppendLine("          </STOCKGROUP>");
            sb.AppendLine("        </TALLYMESSAGE>");
            records.Add(sb.ToString());
        }

        // 1.6. Create units (shared)
        foreach (var unit in units)
        {
            // Units are named by their trimmed Symbol, which is also what stock items use for
            // BASEUNITS.
            var unitName = unit.Symbol.Trim();
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("        <TALLYMESSAGE xmlns:UDF=\"TallyUDF\">");
            sb.AppendLine($"          <UNIT NAME=\"{Escape(unitName)}\" ACTION=\"Create\">");
            sb.AppendLine("            <ISSIMPLEUNIT>Yes</ISSIMPLEUNIT>");
            sb.AppendLine($"            <NAME>{Escape(unitName)}</NAME>");
            sb.AppendLine($"            <DECIMALPLACES>{unit.DecimalPlaces}</DECIMALPLACES>");
            sb.AppendLine("          </UNIT>");
            sb.AppendLine("        </TALLYMESSAGE>");
            records.Add(sb.ToString());
        }

        // 2. Create ledgers
        var allClearingIds = ledgers
            .Where(x => ReservedLedgers.IsImporterClearingLedger(x.Name))
            .Select(x => x.Id)
            .ToList();

        // Holds clearing ledgers with at least one voucher whose debits and credits on that ledger
        // do not match.
        var unsettledClearingIds = new HashSet<Guid>();

        if (allClearingIds.Count > 0)
        {
            // One query loads every line posted to any clearing ledger, projected to the four
            // fields needed.
            var allClaerLines = await _db.VoucherLines
                .AsNoTracking()
                .Where(x => allClearingIds.Contains(x.LedgerId))
                .Select(x => new { x.VoucherId, x.LedgerId, x.Side, x.Amount })
                .ToListAsync(ct);

            // A ledger counts as unsettled if any single voucher leaves it unbalanced; for
            // example, a voucher with 500 debit and 300 credit on it is enough.
            var unsettled = allClaerLines
                .GroupBy(x => new { x.VoucherId, x.LedgerId })
                .Where(g =>
                    g.Where(x => x.Side == BalanceType.Debit).Sum(x => x.Amount) !=
                    g.Where(x => x.Side == BalanceType.Credit).Sum(x => x.Amount))
                .Select(g => g.Key.LedgerId)
                .ToHashSet();

            foreach (var id in allClearingIds.Where(id => unsettled.Contains(id)))
                unsettledClearingIds.Add(id);
        }

        foreach (var l in ledgers)
        {
            var name = l.Name.Trim();
            // Such a ledger is skipped only when its opening balance is zero; with a non-zero
            // opening it is still exported.
            if (unsettledClearingIds.Contains(l.Id) && l.OpeningBalance == 0) continue;

            // Both spellings of the profit and loss ledger are left out, matched
            // case-insensitively after trimming.
            if (name.Equals("Profit & Loss A/c", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Profit and Loss A/c", StringComparison.OrdinalIgnoreCase))
                continue;

            // Without a group, a Debit opening places the ledger under Sundry Debtors; a Credit or
            // any other type goes under Sundry Creditors.
            var parent = l.AccountGroup?.Name?.Trim()
                         ?? (l.OpeningBalanceType == BalanceType.Debit ? "Sundry Debtors" : "Sundry Creditors");

            var isDebit = l.OpeningBalanceType == BalanceType.Debit;
            var openingBalanceValue = l.OpeningBalance;
            // Debit balances are negated: 1500 Debit is written as -1500.00 with ISDEEMEDPOSITIVE
            // Yes, and 1500 Credit as 1500.00 with No.
            var tallyOpeningBalance = isDebit ? -openingBalanceValue : openingBalanceValue;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("        <TALLYMESSAGE xmlns:UDF=\"TallyUDF\">");
            sb.AppendLine($"          <LEDGER NAME=\"{Escape(name)}\" ACTION=\"Create\">");
            sb.AppendLine("            <NAME.LIST>");
            sb.AppendLine($"              <NAME>{Escape(name)}</NAME>");
            sb.AppendLine("            </NAME.LIST>");
            sb.AppendLine($"            <PARENT>{Escape(parent)}</PARENT>");
            // Invariant culture keeps the decimal point as a dot whatever the server's culture.
            sb.AppendLine($"            <OPENINGBALANCE>{tallyOpeningBalance.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}</OPENINGBALANCE>");
            sb.AppendLine($"            <ISDEEMEDPOSITIVE>{(isDebit ? "Yes" : "No")}</ISDEEMEDPOSITIVE>");

            // The mailing block appears if any of address, state or pin code is present, always
            // with India as the country and a fixed APPLICABLEFROM value.
            if (!string.IsNullOrWhiteSpace(l.Address) || !string.IsNullOrWhiteSpace(l.State) || !string.IsNullOrWhiteSpace(l.PinCode))
            {
                sb.AppendLine("            <LEDMAILINGDETAILS.LIST>");
                sb.AppendLine("              <APPLICABLEFROM>20000101</APPLICABLEFROM>");
                if (!string.IsNullOrWhiteSpace(l.PinCode)) sb.AppendLine($"              <PINCODE>{Escape(l.PinCode.Trim())}</PINCODE>");
                if (!string.IsNullOrWhiteSpace(l.State)) sb.AppendLine($"              <STATE>{Escape(l.State.Trim())}</STATE>");
                sb.AppendLine("              <COUNTRY>India</COUNTRY>");
                if (!string.IsNullOrWhiteSpace(l.Address))
                {
                    sb.AppendLine("              <ADDRESS.LIST>");
                    sb.AppendLine($"                <ADDRESS>{Escape(l.Address.Trim())}</ADDRESS>");
                    sb.AppendLine("              </ADDRESS.LIST>");
                }
                sb.AppendLine("            </LEDMAILINGDETAILS.LIST>");
            }

            // GST registration details are written only when a GSTIN exists; the registration type
            // is written as its plain text form without escaping.
            if (!string.IsNullOrWhiteSpace(l.Gstin))
            {
                sb.AppendLine("            <LEDGSTREGDETAILS.LIST>");
                sb.AppendLine("              <APPLICABLEFROM>20170701</APPLICABLEFROM>");
                sb.AppendLine($"              <GSTREGISTRATIONTYPE>{l.GstRegistrationType}</GSTREGISTRATIONTYPE>");
                sb.AppendLine($"              <GSTIN>{Escape(l.Gstin.Trim())}</GSTIN>");
                sb.AppendLine("            </LEDGSTREGDETAILS.LIST>");
            }

            // Email, mobile number and PAN are each added only when non-blank, after trimming.
            if (!string.IsNullOrWhiteSpace(l.Email)) sb.AppendLine($"            <EMAIL>{Escape(l.Email.Trim())}</EMAIL>");
            if (!string.IsNullOrWhiteSpace(l.PhoneNumber)) sb.AppendLine($"            <MOBILENO>{Escape(l.PhoneNumber.Trim())}</MOBILENO>");
            if (!string.IsNullOrWhiteSpace(l.Pan)) sb.AppendLine($"            <INCOMETAXNUMBER>{Escape(l.Pan.Trim())}</INCOMETAXNUMBER>");

            sb.AppendLine("          </LEDGER>");
            sb.AppendLine("        </TALLYMESSAGE>");
            records.Add(sb.ToString());
        }

        // 3. Create stock items with opening stock
        foreach (var s in stockItems)
        {
            var itemName = s.Name.Trim();
            // Items without a unit symbol default to NOS, which must exist on the importer side
            // since it may not be among the exported units.
            var unitName = s.Unit?.Symbol?.Trim() ?? "NOS";
            var itemGroup = s.ItemGroup?.Name?.Trim();
            // As with stock groups, an item in Primary or in no group gets no PARENT element.
            var hasNonPrimaryGroup = !string.IsNullOrWhiteSpace(itemGroup)
                && !itemGroup.Equals("Primary", StringComparison.OrdinalIgnoreCase);

            decimal openingQty = s.OpeningStockQty;
            decimal openingRate = s.OpeningStockRate;
            // Opening value is quantity times rate, for example 10 × 25.50 = 255.00.
            decimal openingValue = openingQty * openingRate;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("        <TALLYMESSAGE xmlns:UDF=\"TallyUDF\">");
            sb.AppendLine($"          <STOCKITEM NAME=\"{Escape(itemName)}\" ACTION=\"Create\">");
            sb.AppendLine("            <NAME.LIST>");
            sb.AppendLine($"              <NAME>{Escape(itemName)}</NAME>");
            sb.AppendLine("            </NAME.LIST>");
            if (hasNonPrimaryGroup)
                sb.AppendLine($"            <PARENT>{Escape(itemGroup!)}</PARENT>");
            sb.AppendLine($"            <BASEUNITS>{Escape(unitName)}</BASEUNITS>");

            // Opening stock is written only for positive quantities; for the example this gives
            // 10.00 NOS, 25.50/NOS and -255.00.
            if (openingQty > 0)
            {
                sb.AppendLine($"            <OPENINGBALANCE>{openingQty.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)} {Escape(unitName)}</OPENINGBALANCE>");
                sb.AppendLine($"            <OPENINGRATE>{openingRate.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}/{Escape(unitName)}</OPENINGRATE>");
                sb.AppendLine($"            <OPENINGVALUE>-{openingValue.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}</OPENINGVALUE>");
            }

            // HSN details are added only when a code is present, with a fixed APPLICABLEFROM
            // value.
            if (!string.IsNullOrWhiteSpace(s.HsnCode))
            {
                sb.AppendLine("            <HSNDETAILS.LIST>");
                sb.AppendLine("              <APPLICABLEFROM>20170701</APPLICABLEFROM>");
                sb.AppendLine($"              <HSNCODE>{Escape(s.HsnCode.Trim())}</HSNCODE>");
                sb.AppendLine("            </HSNDETAILS.LIST>");
            }

            // A positive GST rate yields one Integrated Tax rate for state Any; a null or zero
            // rate writes no GST block.
            if (s.GstRatePercent.HasValue && s.GstRatePercent.Value > 0)
            {
                sb.AppendLine("            <GSTDETAILS.LIST>");
                sb.AppendLine("              <APPLICABLEFROM>20170701</APPLICABLEFROM>");
                sb.AppendLine("              <TAXABILITY>Taxable</TAXABILITY>");
                sb.AppendLine("              <STATEWISEDETAILS.LIST>");
                sb.AppendLine("                <STATENAME>Any</STATENAME>");
                sb.AppendLine("                <RATEDETAILS.LIST>");
                sb.AppendLine("                  <GSTRATEDUTYHEAD>Integrated Tax</GSTRATEDUTYHEAD>");
                sb.AppendLine($"                  <GSTRATE>{s.GstRatePercent.Value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}</GSTRATE>");
                sb.AppendLine("                </RATEDETAILS.LIST>");
                sb.AppendLine("              </STATEWISEDETAILS.LIST>");
                sb.AppendLine("            </GSTDETAILS.LIST>");
            }

            sb.AppendLine("          </STOCKITEM>");
            sb.AppendLine("        </TALLYMESSAGE>");
            records.Add(sb.ToString());
        }

        // The name resolved at the start goes back with the records, whose order groups, stock
        // groups, units, ledgers, stock items keeps every PARENT defined before it is referenced.
        return (importerCompanyName, records);
    }
}
