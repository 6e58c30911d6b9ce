/*
 * Imports printing profiles from the text of a profile file into one company: invoice templates,
 * barcode label and printer profiles, custom reports and print layouts. Handle parses the file and
 * loads the names the company already uses. It then walks the profiles in file order, applies the
 * optional tick filter, and sorts each profile into imported, skipped or updated. A name clash is
 * settled by the copy, replace or skip decision given for that file index. New rows go through Add
 * and replacements through ReplaceAsync, and every change is saved together after the loop.
 */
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

    public async Task<PrintProfileImportResultDto> Handle(ImportPrintProfilesCommand request, CancellationToken ct)
    {
        var scope = PrintProfileFiles.NormaliseScope(request.Scope);
        var file = PrintProfileFiles.Parse(request.FileText);
        var names = await ImportNames.LoadAsync(_db, request.CompanyId, ct);
        // With no ticks every profile of the file is taken.
        var only = request.Only is { Count: > 0 }
            ? new HashSet<string>(request.Only.Select(n => n.Trim()), StringComparer.OrdinalIgnoreCase)
            : null;
        // Decisions are keyed by the profile's position in the file, and when several share an
        // index the last one wins: two decisions for index 3 leave only the second.
        var decisions = (request.Decisions ?? [])
            .GroupBy(d => d.Index).ToDictionary(g => g.Key, g => g.Last());

        var imported = new List<string>();
        var skipped = new List<string>();
        var updated = new List<string>();
        for (int i = 0; i < file.Profiles.Count; i++)
        {
            var item = file.Profiles[i];
            var (type, kind, name, problem) = ImportNames.Check(item, scope);
            // The tick filter runs before the problem check, so an unticked profile with a problem
            // is dropped silently instead of being reported as skipped.
            if (only is not null && !only.Contains(name)) continue;
            if (problem is not null)
            {
                skipped.Add($"{name} - {problem}");
                continue;
            }

            var taken = names.For(type, kind);
            var target = name;
            if (taken.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                // A clash nobody decided on is left alone.
                var decision = decisions.GetValueOrDefault(i);
                // A missing decision or action counts as skip, and the action is trimmed and
                // lower-cased, so " Replace " matches replace.
                var action = decision?.Action?.Trim().ToLowerInvariant() ?? PrintProfileImportActions.Skip;
                if (action == PrintProfileImportActions.Replace)
                {
                    // Profiles with no kind are treated as Document layouts. When ReplaceAsync
                    // finds no matching row it returns false, and control falls through to the
                    // copy path below, so the profile is added under a free name instead.
                    if (await ReplaceAsync(request.CompanyId, type, kind ?? "Document", name, item.Config, ct, item.Description))
                    {
                        updated.Add(name);
                        continue;
                    }
                }
                else if (action != PrintProfileImportActions.Copy)
                {
                    skipped.Add($"{name} - already exists");
                    continue;
                }
                // The copy uses the decision's name, or the original one when that is blank, and
                // NextFreeName picks a name not yet in taken, limited to the type's maximum
                // length.
                target = DesignerSaveRules.NextFreeName(
                    string.IsNullOrWhiteSpace(decision?.Name) ? name : decision.Name, taken, ImportNames.MaxName(type));
            }

            Add(request.CompanyId, type, kind ?? "Document", target, item);
            // Recording the new name makes later items in the same file clash with it.
            taken.Add(target);
            imported.Add(target);
        }

        // Nothing is written before this single save, so adds and replacements are stored
        // together.
        await _db.SaveChangesAsync(ct);
        return new PrintProfileImportResultDto(imported.Count, imported, skipped, updated.Count, updated);
    }

    /// <summary>Adds the profile as a new one of this company under <paramref name="name"/>.</summary>
    private void Add(Guid c, string type, string kind, string name, PrintProfileFileItem item)
    {
        // Any type other than the three profile types and report falls to the default branch and
        // becomes a print layout of the given kind.
        switch (type)
        {
            case "invoice-profile":
                _db.InvoicePrintTemplates.Add(new InvoicePrintTemplate(c, name, PrintProfileFiles.ForImport(type, item.Config)));
                break;
            case "barcode-label-profile":
                _db.BarcodeLabelProfiles.Add(new BarcodeLabelProfile(c, name, PrintProfileFiles.ForImport(type, item.Config)));
                break;
            case "barcode-printer-profile":
                _db.BarcodePrinterProfiles.Add(new BarcodePrinterProfile(c, name, PrintProfileFiles.ForImport(type, item.Config)));
                break;
            case "report":
            {
                // The report definition is checked first, and its Source and JSON form are stored,
                // while Description trims and caps the description.
                var def = CustomReportRules.Checked(item.Config);
                _db.CustomReports.Add(new CustomReport(c, name, def.Source, Description(item.Description), def.ToJson()));
                break;
            }
            default:
                _db.PrintLayouts.Add(new PrintLayout(c, name, kind, PrintLayoutRules.CheckedLayout(item.Config, kind).ToJson()));
                break;
        }
    }

    /// <summary>Replaces the profile under the same name, or returns false when the target cannot be found.</summary>
    private async Task<bool> ReplaceAsync(
        Guid c, string type, string kind, string name, string config, CancellationToken ct, string? description = null)
    {
        switch (type)
        {
            case "invoice-profile":
            {
                // Each lookup is limited to the company and the exact name. The existing name is
                // kept, and the stored config is merged with the incoming one rather than replaced
                // outright.
                var p = await _db.InvoicePrintTemplates.FirstOrDefaultAsync(x => x.CompanyId == c && x.Name == name, ct);
                if (p == null) return false;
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
                var def = CustomReportRules.Checked(config);
                // A backup created before descriptions existed has none, but a current one may be deliberately empty —
                // keep what is there rather than erasing it on every re-import.
                r.Update(r.Name, def.Source, Description(description) ?? r.Description, def.ToJson());
                return true;
            }
            default:
            {
                // Layouts are matched on kind as well as name, so a layout of another kind with
                // the same name is not replaced.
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
        // For example, "  Weekly totals  " becomes "Weekly totals", and a 600-character text keeps
        // its first 500 characters. Whitespace-only text becomes null, which lets ReplaceAsync
        // keep the stored description.
        return string.IsNullOrEmpty(value) ? null : value[..Math.Min(500, value.Length)];
    }
}
