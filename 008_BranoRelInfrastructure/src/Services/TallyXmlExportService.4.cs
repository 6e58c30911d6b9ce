using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Companies;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Infrastructure.Services;

/// <summary>
/// Builds Tally's XML import envelope (<c>ENVELOPE → BODY → IMPORTDATA → REQUESTDATA</c>)
/// for any combination of companies, groups, ledgers and stock items, in one round-trip.
///
/// Tags follow Tally Prime's own XML schema, so the generated file imports in Tally unchanged
/// through Gateway of Tally → Import → Masters. It's a downloadable file, not a live connection.
/// </summary>
public partial class TallyXmlExportService : ITallyXmlExportService
{
    // Fixed envelope fields of the classic Tally import format.
    private const string TallyRequest = "Import";
    private const string ReportName = "All Masters";

    // Tally's stock-valuation names. An unmapped method leaves the tag empty, so Tally falls
    // back to its default rather than a guess.
    private static readonly Dictionary<StockValuationMethod, string> ValuationMethod = new()
    {
        [StockValuationMethod.AverageCost] = "AVERAGECOST",
        [StockValuationMethod.Fifo] = "FIFO",
        [StockValuationMethod.LastPurchase] = "LASTPURCHASE",
    };

    /// <summary>
    /// Each id list that is null or empty exports every row of that kind, so calling with no
    /// arguments exports all masters; ids that match nothing are silently dropped.
    /// </summary>
    public async Task<string> BuildMastersImportAsync(
        IReadOnlyList<Guid>? companyIds = null,
        IReadOnlyList<Guid>? groupIds = null,
        IReadOnlyList<Guid>? ledgerIds = null,
        IReadOnlyList<Guid>? stockItemIds = null,
        CancellationToken ct = default)
    {
        var exportCompanies = await LoadCompaniesAsync(companyIds, ct);
        var groups = await LoadGroupsAsync(groupIds, ct);
        var ledgers = await LoadLedgersAsync(ledgerIds, ct);
        var items = await LoadStockItemsAsync(stockItemIds, ct);

        // Order matters for import: companies first, then groups, ledgers and stock items, so
        // parents named in PARENT exist before the masters that refer to them.
        var message = new List<object>();
        message.AddRange(exportCompanies.Select(ToCompanyMaster));
        message.AddRange(groups.Select(ToGroupMaster));
        message.AddRange(ledgers.Select(ToLedgerMaster));
        message.AddRange(items.Select(ToStockItemMaster));

        // With zero or several companies SVCURRENTCOMPANY is written empty; only a single exported
        // company fills it.
        var envelope = new XDocument(new XElement("ENVELOPE",
            new XElement("HEADER",
                new XElement("TALLYREQUEST", TallyRequest)),
            new XElement("BODY",
                new XElement("IMPORTDATA",
                    new XElement("REQUESTDESC",
                        new XElement("REPORTNAME", ReportName),
                        new XElement("STATICVARIABLES",
                            new XElement("SVCURRENTCOMPANY",
                                // With several companies in one import, none of them is set
                                // as the current one.
                                exportCompanies.Count == 1 ? exportCompanies[0].Name : string.Empty))),
                    new XElement("REQUESTDATA",
                        message.ToArray())))));

        // UTF8Encoding(false) drops the byte-order mark, but the output goes to a StringWriter, so
        // the declaration reports the writer's UTF-16 encoding.
        var settings = new XmlWriterSettings
        {
            Indent = true,
            Async = true,
            Encoding = new System.Text.UTF8Encoding(false),
        };
        await using var sw = new StringWriter();
        await using (var w = XmlWriter.Create(sw, settings))
        {
            // The writer must be disposed before reading sw, otherwise buffered output may be
            // missing from the string.
            await envelope.SaveAsync(w, ct);
        }
        return sw.ToString();
    }

    private async Task<IReadOnlyList<Company>> LoadCompaniesAsync(IReadOnlyList<Guid>? ids, CancellationToken ct)
    {
        var q = _db.Companies.AsNoTracking();
        // An empty list is treated like null, never as "match nothing".
        if (ids is { Count: > 0 }) q = q.Where(c => ids.Contains(c.Id));
        return await q.OrderBy(c => c.Name).ToListAsync(ct);
    }

    private async Task<IReadOnlyList<AccountGroup>> LoadGroupsAsync(IReadOnlyList<Guid>? ids, CancellationToken ct)
    {
        // ParentGroup is included because ToGroupMaster reads its name; without it PARENT would
        // come out blank.
        var q = _db.AccountGroups.AsNoTracking().Include(g => g.ParentGroup).AsQueryable();
        if (ids is { Count: > 0 }) q = q.Where(g => ids.Contains(g.Id));
        return ParentsFirst(await q.OrderBy(g => g.Name).ToListAsync(ct));
    }

    // Keeps the name order but moves each exported parent ahead of its sub-groups.
    private static List<AccountGroup> ParentsFirst(List<AccountGroup> groups)
    {
        var byId = groups.ToDictionary(g => g.Id);
        var placed = new HashSet<Guid>();
        var result = new List<AccountGroup>(groups.Count);
        void Place(AccountGroup g)
        {
            if (!placed.Add(g.Id)) return;
            if (g.ParentGroup is { } p && byId.TryGetValue(p.Id, out var parent)) Place(parent);
            result.Add(g);
        }
        foreach (var g in groups) Place(g);
        return result;
    }

    private async Task<IReadOnlyList<Ledger>> LoadLedgersAsync(IReadOnlyList<Guid>? ids, CancellationToken ct)
    {
        // Group, State and Company are included because the ledger mapping reads them after the
        // context is gone.
        var q = _db.Ledgers.AsNoTracking()
            .Include(l => l.Group).Include(l => l.State).Include(l => l.Company).AsQueryable();
        if (ids is { Count: > 0 }) q = q.Where(l => ids.Contains(l.Id));
        return await q.OrderBy(l => l.Name).ToListAsync(ct);
    }

    private async Task<IReadOnlyList<StockItem>> LoadStockItemsAsync(IReadOnlyList<Guid>? ids, CancellationToken ct)
    {
        var q = _db.StockItems.AsNoTracking()
            .Include(s => s.Group).Include(s => s.PrimaryUnit).Include(s => s.Company).AsQueryable();
        if (ids is { Count: > 0 }) q = q.Where(s => ids.Contains(s.Id));
        return await q.OrderBy(s => s.Name).ToListAsync(ct);
    }

    // ---- Tally mapping: domain → Tally XML element ----

    private static XElement ToCompanyMaster(Company c) => new("COMPANY",
        new XElement("NAME", c.Name),
        new XElement("FORMALNAME", c.LegalName));

    /// <summary>
    /// A group with no parent gets an empty PARENT, which places it at the top level.
    /// </summary>
    private static XElement ToGroupMaster(AccountGroup g) => new("GROUP",
        new XElement("NAME", g.Name),
        new XElement("PARENT", g.ParentGroup?.Name ?? ""),
        new XElement("SEQUENCE", g.SortOrder),
        new XElement("AFFECTSSTOCK", g.AffectsStock ? "Yes" : "No"));

    private static XElement ToLedgerMaster(Ledger l)
    {
        // Mapping may be null; the three tax tags below then stay empty.
        var mapping = BranoRel.Application.Features.GstStatutory.TallyLedgerMapping.For(l);
        return new XElement("LEDGER",
        new XElement("NAME", l.Name),
        new XElement("PARENT", l.Group?.Name ?? ""),
        new XElement("ADDRESS.LIST",
            new XElement("ADDRESS", l.Address1),
            new XElement("ADDRESS", l.Address2)),
        new XElement("LEDGERSTATENAME", l.State?.Name ?? ""),
        new XElement("INCOMETAXNUMBER", l.Pan ?? ""),
        new XElement("PARTYGSTIN", l.GstNo ?? ""),
        new XElement("EMAIL", l.Email ?? ""),
        new XElement("LEDGERPHONE", l.Mobile ?? l.Phone ?? ""),
        new XElement("OPENINGBALANCE", FormatAmount(l.OpeningBalance)),
        // The duty/tax head Tally keys off to split a voucher's tax line into CGST / SGST / IGST.
        // Blank when no mapping is known — Tally then decides from the company's GST state.
        new XElement("EXCISELEDGERCLASSIFICATION", mapping?.Classification ?? ""),
        new XElement("EXCISEDUTYHEADS", mapping?.DutyHead ?? ""),
        new XElement("TAXCLASSIFICATIONNAME", mapping?.TaxRate.ToString("0.##") ?? ""));
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot whatever the server locale; null becomes
    /// 0.00, so 1234.5 gives "1234.50".
    /// </summary>
    private static string FormatAmount(decimal? v) =>
        (v ?? 0m).ToString("0.00", CultureInfo.InvariantCulture);

    private static XElement ToStockItemMaster(StockItem s) => new("STOCKITEM",
        new XElement("NAME", s.Name),
        new XElement("PARENT", s.Group?.Name ?? ""),
        new XElement("BASEUNITS", s.PrimaryUnit?.Symbol ?? ""),
        new XElement("GSTAPPLICABLE", string.IsNullOrWhiteSpace(s.GstHsn) ? "" : "Goods & Services"),
        new XElement("HSNCODE", s.GstHsn ?? ""),
        new XElement("SYSTEMCLASSIFICATION", s.IsBatchWise ? "Batch-wise" : "Not Applicable"),
        new XElement("OPENINGRATE", FormatAmount(s.OpeningRate)),
        new XElement("VALUATIONMETHOD", ValuationMethod.TryGetValue(s.ValuationMethod, out var v) ? v : ""));
}
