using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Printing;

using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Printing.Common;

/// <summary>
/// The built-in printing profiles every company gets: the general A4 sales invoice,
/// the 80 mm POS receipt, the purchase invoice and the three A5 voucher prints.
/// </summary>
public static class DefaultPrintProfiles
{
    public sealed record Seed(string Name, string Kind, object Config)
    {
        /// <summary>
        /// Serialized again on every read, so each access yields a new string; with default
        /// options, key names are written exactly as the dictionary spells them.
        /// </summary>
        public string ConfigJson => System.Text.Json.JsonSerializer.Serialize(Config);
    }

    /// <summary>Config of a voucher print: the invoice-only sections are switched off,
    /// the party balance and the confirmation block are shown as asked.</summary>
    private static Dictionary<string, object?> Voucher(string paper, bool balance, bool confirmation) => new()
    {
        ["templateType"] = "TaxInvoice", ["paperSize"] = paper,
        ["showHsnTaxTable"] = false, ["showEInvoiceQr"] = false, ["showUpiQr"] = false,
        ["showBankDetails"] = false, ["showTermsAndConditions"] = false,
        ["showDispatchDetails"] = false, ["showConsignee"] = false, ["showDeclaration"] = false,
        ["showPartyBalance"] = balance, ["showPartyConfirmation"] = confirmation,
    };

    /// <summary>The global-default flag of a document kind on a row.</summary>
    private static bool IsDefaultFor(InvoicePrintTemplate t, string kind) => kind switch
    {
        "sales" => t.IsDefaultForSales,
        "purchase" => t.IsDefaultForPurchase,
        "pos" => t.IsDefaultForPos,
        "receipt" => t.IsDefaultForReceipt,
        "payment" => t.IsDefaultForPayment,
        _ => t.IsDefaultForOther,
    };

    /// <summary>Build a template from a seed, flagged as the default for its kind.</summary>
    private static InvoicePrintTemplate Build(System.Guid companyId, Seed s)
    {
        var t = new InvoicePrintTemplate(companyId, s.Name, s.ConfigJson);
        // The two setters together raise exactly one flag, the one matching the seed's kind; a
        // kind outside the six raises none.
        t.SetDefaultFlags(sales: s.Kind == "sales", purchase: s.Kind == "purchase", pos: s.Kind == "pos");
        t.SetVoucherDefaultFlags(receipt: s.Kind == "receipt", payment: s.Kind == "payment", other: s.Kind == "other");
        return t;
    }

    /// <summary>Seed every built-in for a freshly created company.</summary>
    public static void AddToNewCompany(IApplicationDbContext db, System.Guid companyId)
    {
        foreach (var s in All)
            db.InvoicePrintTemplates.Add(Build(companyId, s));
    }

    /// <summary>Back-fill the built-ins a company is still missing, by document kind.
    /// A company with no templates gets the whole set; otherwise only the receipt, payment
    /// and other kinds are considered, and a seed is added only where the company holds no
    /// default for its kind and no template of the same name. Returns how many rows were added.</summary>
    public static async Task<int> AddMissingAsync(IApplicationDbContext db, System.Guid companyId, CancellationToken ct)
    {
        // Loaded once, before any add, so seeds added in this loop are not seen by the later
        // checks; the built-in kinds are distinct, which keeps this from adding twice.
        var existing = await db.InvoicePrintTemplates.Where(t => t.CompanyId == companyId).ToListAsync(ct);

        // A company with no templates at all is new — seed the whole set. Otherwise only the
        // voucher kinds.
        var fresh = existing.Count == 0;
        // Rows are only queued on the context; the caller must save them, and the count says how
        // many are pending.
        int added = 0;
        foreach (var s in All)
            if (fresh || NewKinds.Contains(s.Kind))
            {
                // Keep the kind's existing default; only claim one where it holds none.
                bool hasDefault = existing.Any(t => IsDefaultFor(t, s.Kind));
                // A name match in any letter case also blocks the seed, so a renamed or edited
                // copy of a built-in is not duplicated beside it.
                if (!hasDefault && !existing.Any(t => string.Equals(t.Name, s.Name, System.StringComparison.OrdinalIgnoreCase)))
                {
                    db.InvoicePrintTemplates.Add(Build(companyId, s));
                    added++;
                }
            }

        return added;
    }

    /// <summary>
    /// Order matters for a new company only as insertion order; every kind appears once, so each
    /// kind gets exactly one default.
    /// </summary>
    public static readonly IReadOnlyList<Seed> All =
    [
        new("Sales Invoice (A4)", "sales", new Dictionary<string, object?>
        {
            ["templateType"] = "TaxInvoice", ["paperSize"] = "A4",
            ["showPartyBalance"] = true,
        }),
        new("POS Receipt (80 mm)", "pos", new Dictionary<string, object?>
        {
            ["templateType"] = "PosReceipt", ["paperSize"] = "80mm", ["posPaperWidth"] = "80mm",
            ["showPartyBalance"] = true,
        }),
        new("Purchase Invoice (A4)", "purchase", new Dictionary<string, object?>
        {
            ["templateType"] = "TaxInvoice", ["paperSize"] = "A4",
            ["showUpiQr"] = false, ["showEInvoiceQr"] = false,
            ["showTermsAndConditions"] = false, ["showBankDetails"] = false,
        }),
        // The voucher kinds, also back-filled for companies that already hold templates.
        new("Receipt Voucher (A5)", "receipt", Voucher("A5", balance: true, confirmation: true)),
        new("Payment Voucher (A5)", "payment", Voucher("A5", balance: true, confirmation: false)),
        new("Journal / Other Vouchers (A5)", "other", Voucher("A5", balance: false, confirmation: false)),
    ];

    /// <summary>The document kinds back-filled for companies that already hold templates.</summary>
    public static readonly IReadOnlySet<string> NewKinds = new HashSet<string> { "receipt", "payment", "other" };
}
