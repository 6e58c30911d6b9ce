/*
 * Supports importing print profiles by collecting, per company, the names already in use for each
 * profile type and by vetting each item read from an export file. LoadAsync fills the name lists
 * once, For returns the list for an item's type and kind, and Check either accepts an item or
 * gives the reason to skip it.
 */
using System.Text.Json;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Designer.Layouts;
using BranoRel.Domain.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Printing.Portable;

/// <summary>Brings back the profiles a <see cref="ExportPrintProfilesCommand"/> took out.</summary>
/// <param name="Only">The names the grid put a tick beside.</param>
/// <param name="Decisions">What to do with each conflict once it has been seen and answered.</param>
public record ImportPrintProfilesCommand(
    Guid CompanyId,
    string Scope,
    string FileText,
    List<string>? Only = null,
    List<PrintProfileImportDecision>? Decisions = null)
    : IRequest<PrintProfileImportResultDto>, ICompanyScopedRequest;

internal sealed class ImportNames
{
    // the names already there
    public List<string> Label = [], Printer = [], Reports = [], Invoice = [];
    /// <summary>
    /// Layout kinds are compared without regard to case, so kinds differing only in casing share
    /// one list.
    /// </summary>
    public Dictionary<string, List<string>> Layouts = new(StringComparer.OrdinalIgnoreCase);

    public static async Task<ImportNames> LoadAsync(IApplicationDbContext db, Guid c, CancellationToken ct)
    {
        var n = new ImportNames
        {
            Invoice = await db.InvoicePrintTemplates.Where(t => t.CompanyId == c).Select(t => t.Name).ToListAsync(ct),
            Label   = await db.BarcodeLabelProfiles.Where(t => t.CompanyId == c).Select(t => t.Name).ToListAsync(ct),
            Printer = await db.BarcodePrinterProfiles.Where(t => t.CompanyId == c).Select(t => t.Name).ToListAsync(ct),
            Reports = await db.CustomReports.Where(t => t.CompanyId == c).Select(t => t.Name).ToListAsync(ct),
        };
        var less = await db.PrintLayouts.Where(t => t.CompanyId == c).Select(t => new { t.Kind, t.Name }).ToListAsync(ct);
        n.Layouts = less.GroupBy(x => x.Kind)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Name).ToList(), StringComparer.OrdinalIgnoreCase);
        return n;
    }

    /// <summary>
    /// Any type other than the four listed falls through to the layout lists, using Document when
    /// no kind is given. A kind with no list yet gets an empty one stored in Layouts, so names
    /// added to it stay visible to later calls.
    /// </summary>
    public List<string> For(string type, string? kind) => type switch
    {
        "invoice-profile" => Invoice,
        "barcode-label-profile" => Label,
        "barcode-printer-profile" => Printer,
        "report" => Reports,
        _ => Layouts.TryGetValue(kind ?? "Document", out var l) ? l : Layouts[kind ?? "Document"] = [],
    };

    public static (string Type, string? Kind, string Name, string? Skip) Check(PrintProfileFileItem item, string scope)
    {
        var name = (item.Name ?? string.Empty).Trim();
        var type = (item.Type ?? string.Empty).Trim().ToLowerInvariant();
        // Kind is resolved only for layouts and takes its spelling from PrintLayoutKinds.All; a
        // kind matching no entry yields null.
        var kind = type == "layout"
            ? PrintLayoutKinds.All.FirstOrDefault(k => k.Equals((item.Kind ?? "Document").Trim(), StringComparison.OrdinalIgnoreCase))
            : null;

        // The checks run in order, and the first failure becomes the skip reason; a null Skip
        // means the item passes. For example, a nameless item of an unknown type is reported as
        // lacking a name.
        if (name.Length == 0) return (type, kind, name, "a profile without a name");
        if (!PrintProfileTypes.All.Contains(type)) return (type, kind, name, "not a kind of profile this version knows");
        if (type == "layout" && kind is null) return (type, kind, name, "a layout of an unknown kind");
        // Points the user to the right place: reports go to the Report Designer, and other
        // profiles go to Barcode printing or Printing.
        if (!PrintProfileScopes.Includes(scope, type, kind))
            return (type, kind, name,
                type == "report" ? "a report design - import it in the Report Designer"
                : scope == "reports" ? "a print profile, not a report - import it from Printing or Barcode printing"
                : PrintProfileScopes.Includes("barcodes", type, kind) ? "a barcode profile - import it from Barcode printing"
                : "a document print profile - import it from Printing");
        // Settings that are only whitespace count as missing, and the limit is 3,000,000
        // characters.
        if (string.IsNullOrWhiteSpace(item.Config) || item.Config.Length > 3_000_000)
            return (type, kind, name, "its settings are missing or too large");
        return (type, kind, name, null);
    }

    public static int MaxName(string type) => type is "layout" or "report" ? 120 : 200;
}
