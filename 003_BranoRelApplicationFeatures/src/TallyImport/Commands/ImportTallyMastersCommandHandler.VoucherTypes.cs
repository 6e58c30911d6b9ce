/*
 * Creates voucher type entities for a company from parsed voucher type records, and holds parsing
 * helpers shared with other import steps. ImportVoucherTypesAsync removes blank and
 * case-insensitively repeated names and skips names already in the caller's dictionary. For each
 * remaining name it infers a category from the keyword table, maps the numbering text to an enum
 * and saves the entity on its own. Each new entity goes back into that dictionary, and each
 * failure becomes a warning rather than an exception.
 */
using BranoRel.Application.Common.Exceptions;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.TallyImport.Commands;

public partial class ImportTallyMastersCommandHandler
    : IRequestHandler<ImportTallyMastersCommand, TallyMastersImportResultDto>
{
    // ── Single source of truth for "voucher type name → VoucherCategory" ─────
    // More specific keywords first so e.g. "Sales Order" matches before
    // "Sales" would catch it via CONTAINS.
    private static readonly (string Keyword, VoucherCategory Category)[] CategoryKeywords =
    {
        ("debit note",           VoucherCategory.DebitNote),
        ("credit note",          VoucherCategory.CreditNote),
        ("sales order",          VoucherCategory.SalesOrder),
        ("purchase order",       VoucherCategory.PurchaseOrder),
        ("quotation",            VoucherCategory.Quotation),
        ("delivery note",        VoucherCategory.DeliveryNote),
        ("receipt note",         VoucherCategory.ReceiptNote),
        ("rejection in",         VoucherCategory.RejectionIn),
        ("rejection out",        VoucherCategory.RejectionOut),
        ("manufacturing journal", VoucherCategory.ManufacturingJournal),
        ("mfg journal",          VoucherCategory.ManufacturingJournal),
        ("manufacturing",        VoucherCategory.ManufacturingJournal),
        ("stock journal",        VoucherCategory.StockJournal),
        ("physical stock",       VoucherCategory.PhysicalStock),
        ("pos",                  VoucherCategory.PosInvoice),
        ("job work in",          VoucherCategory.JobWorkIn),
        ("job work out",         VoucherCategory.JobWorkOut),
        ("material in",          VoucherCategory.MaterialIn),
        ("material out",         VoucherCategory.MaterialOut),
        ("memorandum",           VoucherCategory.Memorandum),
        ("reversing journal",    VoucherCategory.ReversingJournal),
        ("payment",              VoucherCategory.Payment),
        ("receipt",              VoucherCategory.Receipt),
        ("contra",               VoucherCategory.Contra),
        ("sales",                VoucherCategory.Sales),
        ("purchase",             VoucherCategory.Purchase),
        ("journal",              VoucherCategory.Journal),
    };

    private async Task<(int Created, int Skipped)> ImportVoucherTypesAsync(
        Guid companyId,
        IReadOnlyList<ParsedTallyVoucherType> parsedTypes,
        Dictionary<string, VoucherType> existingVoucherTypes,
        List<string> warnings,
        CancellationToken ct)
    {
        // Names are grouped ignoring case and only the first record is kept, so "Sales" followed
        // by "SALES" yields one entity from the "Sales" record.
        int created = 0, skipped = 0;
        var unique = parsedTypes
            .Where(vt => !string.IsNullOrWhiteSpace(vt.Name))
            .GroupBy(vt => vt.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

        foreach (var vt in unique)
        {
            // Existing types count as skipped, not as warnings.
            if (existingVoucherTypes.TryGetValue(vt.Name, out _)) { skipped++; continue; }
            VoucherType? added = null;
            try
            {
                // The parent name drives the category when present. An empty, non-null parent
                // matches no keyword and falls back to Journal.
                var category = InferVoucherCategory(vt.ParentName ?? vt.Name);
                var numbering = ParseNumberingMethod(vt.NumberingMethod);

                var newVt = new VoucherType(companyId, vt.Name.Trim(), category, false, false);
                newVt.ConfigureNumbering(numbering, vt.Prefix, vt.Suffix, true,
                    vt.StartingNumber, 0, false);
                if (!vt.IsActive) newVt.Deactivate();
                _db.VoucherTypes.Add(newVt);
                added = newVt;
                // Saving one type at a time means a failing entity affects only its own record.
                await _db.SaveChangesAsync(ct);
                // Adding the entity here lets later lookups against the shared dictionary see
                // types created in this run.
                existingVoucherTypes[vt.Name] = newVt;
                created++;
            }
            catch (Exception ex)
            {
                // The failed entity is detached from the context; otherwise it would stay tracked
                // and every later SaveChangesAsync would try to insert it again.
                if (added != null) _db.VoucherTypes.Remove(added);
                warnings.Add($"Voucher Type '{vt.Name}': {DescribeValidationFailure(ex)}");
                skipped++;
            }
        }

        return (created, skipped);
    }

    /// <summary>
    /// Scans CategoryKeywords in order and returns the first keyword found as a substring. For
    /// "Sales Order", "sales order" is reached before "sales" and gives SalesOrder, while "Bank
    /// Payment" gives Payment.
    /// </summary>
    private static VoucherCategory InferVoucherCategory(string typeName)
    {
        var lower = typeName.ToLowerInvariant();
        foreach (var (keyword, cat) in CategoryKeywords)
            if (lower.Contains(keyword)) return cat;
        // Names matching no keyword are treated as Journal.
        return VoucherCategory.Journal;
    }

    // ── Shared parsing helpers (voucher types + UDF definitions) ─────────────

    private static VoucherNumberingMethod ParseNumberingMethod(string? raw)
    {
        // A missing or blank method defaults to Automatic.
        if (string.IsNullOrWhiteSpace(raw)) return VoucherNumberingMethod.Automatic;
        var r = raw.ToLowerInvariant();
        // Checks run in order, so "Automatic (Manual Override)" resolves to Manual. "Multi-user
        // Auto" resolves to MultiUserAutomatic.
        if (r.Contains("manual")) return VoucherNumberingMethod.Manual;
        if (r.Contains("multi")) return VoucherNumberingMethod.MultiUserAutomatic;
        if (r.Contains("auto advance") || r.Contains("advance")) return VoucherNumberingMethod.AutomaticAutoAdvance;
        return VoucherNumberingMethod.Automatic;
    }

    private static GstRegistrationType? ParseGstRegistrationType(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Matching is on lower-cased substrings in a fixed order, and text matching none of them
        // returns null.
        var r = raw.Trim().ToLowerInvariant();
        if (r.Contains("regular")) return GstRegistrationType.Regular;
        if (r.Contains("composition")) return GstRegistrationType.Composition;
        if (r.Contains("unregistered")) return GstRegistrationType.Unregistered;
        if (r.Contains("consumer")) return GstRegistrationType.ConsumerEndUser;
        if (r.Contains("sez")) return GstRegistrationType.Sez;
        if (r.Contains("deemed")) return GstRegistrationType.DeemedExport;
        // Deemed is tested first, so "Deemed Export" gives DeemedExport rather than
        // OverseasExport.
        if (r.Contains("overseas") || r.Contains("export")) return GstRegistrationType.OverseasExport;
        if (r.Contains("uin")) return GstRegistrationType.UinHolder;
        return null;
    }

    internal static HashSet<string> ToNameSet(List<string> names)
    {
        // Entries containing " [removed " are dropped (a case-sensitive match). The rest are
        // trimmed, and names differing only in case collapse into one entry.
        return new HashSet<string>(
            names
                .Where(n => !n.Contains(" [removed ", StringComparison.Ordinal))
                .Select(n => n.Trim()),
            StringComparer.OrdinalIgnoreCase);
    }

    private sealed record DeletedNames(HashSet<string> Groups, HashSet<string> Ledgers, HashSet<string> Items)
    {
        /// <summary>
        /// Each access builds fresh, case-insensitive empty sets, so callers never share one
        /// mutable instance.
        /// </summary>
        public static DeletedNames Empty => new(
            new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            new HashSet<string>(StringComparer.OrdinalIgnoreCase));
    }

    private readonly record struct GroupInfo(GroupNature Nature, BalanceType NormalBalance, bool AffectsGrossProfit);
}
