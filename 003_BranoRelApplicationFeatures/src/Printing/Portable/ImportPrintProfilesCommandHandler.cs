using System.Linq;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Designer.Layouts;
using BranoRel.Application.Features.Designer.Reports;
using BranoRel.Domain.Entities.Printing;
using BranoRel.Domain.Entities.Reports;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Printing.Portable;

/// <summary>
/// Imports the printing profiles found in a profile file.
/// </summary>
public partial class ImportPrintProfilesCommandHandler : IRequestHandler<ImportPrintProfilesCommand, PrintProfileImportResultDto>
{
    private readonly IApplicationDbContext _db;

    public ImportPrintProfilesCommandHandler(IApplicationDbContext db) => _db = db;

    /// <summary>Replaces the profile under the same name, or returns false when the target cannot be found.</summary>
    private async Task<bool> ReplaceAsync(
        Guid c, string type, string kind, string name, string config, CancellationToken ct, string? description = null)
    {
        switch (type)
        {
            case "invoice-profile":
            {
                var p = await _db.InvoicePrintTemplates.FirstOrDefaultAsync(x => x.CompanyId == c && x.Name == name, ct);
                if (p == null) return false;
                // The stored name is kept and the imported settings are merged into the existing
                // configuration rather than overwriting it.
                p.Update(p.Name, PrintProfileFiles.MergeForReplace(type, p.ConfigJson, config));
                return true;
            }
            case "barcode-label-profile":
            {
                var p = await _db.BarcodeLabelProfiles.FirstOrDefaultAsync(x => x.CompanyId == c && x.Name == name, ct);
                if (p == null) return false;
                p.Update(p.Name, PrintProfileFiles.MergeForReplace(type, p.ConfigJson, config));
                return true;
            }
            case "barcode-printer-profile":
            {
                var p = await _db.BarcodePrinterProfiles.FirstOrDefaultAsync(x => x.CompanyId == c && x.Name == name, ct);
                if (p == null) return false;
                p.Update(p.Name, PrintProfileFiles.MergeForReplace(type, p.ConfigJson, config));
                return true;
            }
            case "report":
            {
                var r = await _db.CustomReports.FirstOrDefaultAsync(x => x.CompanyId == c && x.Name == name, ct);
                if (r == null) return false;
                // The definition is checked before anything is changed, so a rejected report
                // leaves the stored one as it was.
                var def = CustomReportRules.Checked(config);
                // A backup created before descriptions existed has none, but a current one may be deliberately empty —
                // keep what is there rather than erasing it on every re-import.
                r.Update(r.Name, def.Source, Description(description) ?? r.Description, def.ToJson());
                return true;
            }
            default:
            {
                // Nothing is saved here; the changes persist only when the caller saves the
                // context.
                var p = await _db.PrintLayouts.FirstOrDefaultAsync(x => x.CompanyId == c && x.Kind == kind && x.Name == name, ct);
                if (p == null) return false;
                p.Update(p.Name, PrintLayoutRules.CheckedLayout(config, kind).ToJson());
                return true;
            }
        }
    }

    /// <summary>Trims a description and limits it to 500 characters; a blank one becomes null.</summary>
    private static string? Description(string? text)
    {
        var value = text?.Trim();
        // For example, 600 characters after trimming are cut to the first 500.
        return string.IsNullOrEmpty(value) ? null : value[..Math.Min(500, value.Length)];
    }
}
