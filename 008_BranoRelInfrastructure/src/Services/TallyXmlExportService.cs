/*
 * Builds Tally import XML for one company: master records, optionally split into several
 * envelopes, or masters and vouchers merged into one document. Master fragments from
 * BuildMasterMessagesAsync are wrapped by WrapMastersEnvelope, and the full export re-parses the
 * masters and vouchers output to move voucher TALLYMESSAGE elements into the masters REQUESTDATA.
 * The static helpers map bill types, escape text and drop clearing ledger lines whose debits and
 * credits cancel.
 */
namespace BranoRel.Infrastructure.Services;

using System.Text;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;

/// <summary>
/// Generates Tally XML (ENVELOPE format) for masters and vouchers.
/// </summary>
public partial class TallyXmlExportService : ITallyXmlExportService
{
    private readonly IApplicationDbContext _db;

    public TallyXmlExportService(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<string> GenerateMastersXmlAsync(Guid companyId, bool withoutInventory = false, CancellationToken ct = default, TallyExportScope? scope = null)
    {
        var (companyName, messages) = await BuildMasterMessagesAsync(companyId, withoutInventory, ct, scope);
        return WrapMastersEnvelope(companyName, messages);
    }

    public async Task<List<string>> GenerateMastersXmlBatchesAsync(Guid companyId, int batchSize, bool withoutInventory = false, CancellationToken ct = default, TallyExportScope? scope = null)
    {
        var (companyName, messages) = await BuildMasterMessagesAsync(companyId, withoutInventory, ct, scope);

        // A non-positive batchSize puts every message in one batch; for example, 5 messages with
        // batchSize 0 give size 5.
        var size = batchSize > 0 ? batchSize : messages.Count;
        // Keeps the loop step above zero when the message list is also empty.
        if (size <= 0) size = 1;

        var batches = new List<string>();
        // An empty export still yields one envelope with an empty REQUESTDATA, so callers always
        // get at least one batch.
        if (messages.Count == 0)
        {
            batches.Add(WrapMastersEnvelope(companyName, messages));
            return batches;
        }

        // With 5 messages and size 2, i takes 0, 2 and 4, giving chunks of 2, 2 and 1 and thus
        // three envelopes.
        for (var i = 0; i < messages.Count; i += size)
        {
            var chunk = messages.Skip(i).Take(size).ToList();
            batches.Add(WrapMastersEnvelope(companyName, chunk));
        }

        return batches;
    }

    /// <summary>
    /// Only the company name is escaped here; the messages must already be well-formed XML
    /// fragments.
    /// </summary>
    private static string WrapMastersEnvelope(string companyName, IReadOnlyList<string> messages)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<ENVELOPE>");
        sb.AppendLine("  <HEADER>");
        sb.AppendLine("    <TALLYREQUEST>Import Data</TALLYREQUEST>");
        sb.AppendLine("  </HEADER>");
        sb.AppendLine("  <BODY>");
        sb.AppendLine("    <IMPORTDATA>");
        sb.AppendLine("      <REQUESTDESC>");
        sb.AppendLine($"        <REPORTNAME>All Masters</REPORTNAME>");
        sb.AppendLine("        <STATICVARIABLES>");
        sb.AppendLine($"          <SVCURRENTCOMPANY>{Escape(companyName)}</SVCURRENTCOMPANY>");
        sb.AppendLine("        </STATICVARIABLES>");
        sb.AppendLine("      </REQUESTDESC>");
        sb.AppendLine("      <REQUESTDATA>");
        // Append rather than AppendLine, so each fragment supplies its own line breaks.
        foreach (var m in messages) sb.Append(m);
        sb.AppendLine("      </REQUESTDATA>");
        sb.AppendLine("    </IMPORTDATA>");
        sb.AppendLine("  </BODY>");
        sb.AppendLine("</ENVELOPE>");
        return sb.ToString();
    }

    /// <summary>Top-level export: masters + vouchers combined.</summary>
    public async Task<string> GenerateFullExportXmlAsync(
        Guid companyId,
        DateTime? fromDate = null,
        DateTime? toDate = null,
        bool withoutInventory = false,
        CancellationToken ct = default,
        TallyExportScope? scope = null)
    {
        var mastersXml = await GenerateMastersXmlAsync(companyId, withoutInventory, ct, scope);
        var vouchersXml = await GenerateVouchersXmlAsync(companyId, fromDate, toDate, voucherIds: null, withoutInventory: withoutInventory, ct: ct, scope: scope);

        // Both strings must be well-formed XML, or XDocument.Parse throws and nothing is returned.
        var mastersDoc = XDocument.Parse(mastersXml);
        var vouchersDoc = XDocument.Parse(vouchersXml);

        var mastersRoot = mastersDoc.Descendants("REQUESTDATA").FirstOrDefault();
        var voucherMessages = vouchersDoc.Descendants("TALLYMESSAGE").ToList();

        // With no vouchers or no REQUESTDATA element, the untouched masters string is returned;
        // otherwise the result is reserialised by XDocument and its formatting may differ.
        if (mastersRoot != null && voucherMessages.Count > 0)
        {
            foreach (var msg in voucherMessages)
                mastersRoot.Add(msg);
            return mastersDoc.ToString();
        }

        return mastersXml;
    }

    // ── XML generation helpers ────────────────────────────────────────────────

    /// <summary>
    /// Drops the lines of importer clearing ledgers whose debits and credits
    /// within the given lines cancel out.
    /// </summary>
    private static List<VoucherLineExportDto> DropSettledClearingLines(
        List<VoucherLineExportDto> lines,
        IReadOnlyDictionary<Guid, string> ledgerNames)
    {
        // Returns the same list instance whenever nothing is removed, including here.
        if (lines.Count == 0) return lines;

        List<Guid>? settled = null;
        foreach (var group in lines.GroupBy(l => l.LedgerId))
        {
            // Ledgers missing from ledgerNames, or not importer clearing ledgers, are kept
            // whatever their totals.
            if (!ledgerNames.TryGetValue(group.Key, out var name) || !ReservedLedgers.IsImporterClearingLedger(name))
                continue;

            var debit = group.Where(l => l.Side == BalanceType.Debit).Sum(l => l.Amount);
            var credit = group.Where(l => l.Side == BalanceType.Credit).Sum(l => l.Amount);
            // Debit 500 and credit 500 remove every line of that ledger; debit 500 and credit 300
            // keep them all.
            if (debit == credit)
                (settled ??= []).Add(group.Key);
        }

        if (settled is null) return lines;
        return lines.Where(l => !settled.Contains(l.LedgerId)).ToList();
    }

    /// <summary>
    /// Null or unrecognised values fall back to "New Ref".
    /// </summary>
    private static string ToTallyBillType(string? billRefType) => billRefType switch
    {
        "NewReference" => "New Ref",
        "AgainstReference" => "Agst Ref",
        "Advance" => "Advance",
        "OnAccount" => "On Account",
        _ => "New Ref"
    };

    /// <summary>
    /// Case-insensitive, so "primary" and "PRIMARY" both match "Primary".
    /// </summary>
    private static readonly HashSet<string> BuiltInSystemGroups = new(StringComparer.OrdinalIgnoreCase)
    {
        "Primary", "Capital Account", "Loans (Liability)", "Current Liabilities",
        "Sundry Creditors", "Duties & Taxes", "Provisions", "Fixed Assets",
        "Investments", "Current Assets", "Sundry Debtors", "Cash-in-Hand",
        "Bank Accounts", "Stock-in-Hand", "Sales Accounts", "Direct Incomes",
        "Indirect Incomes", "Purchase Accounts", "Direct Expenses", "Indirect Expenses",
        "Branch / Divisions", "Misc. Expenses (ASSET)", "Suspense A/c"
    };

    private static string Escape(string? text)
    {
        // Null and empty both become an empty string, so callers never pass null into the
        // envelope.
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // Replaces <, >, &, " and ' with their XML entities so names cannot break the markup.
        return System.Security.SecurityElement.Escape(text); // standard XML escaping
    }
}
