/*
 * Builds a portable print-profile export file for one company. The handler first normalises the
 * requested scope. It then reads that company's saved records for the scope without change
 * tracking: custom reports for "reports", invoice templates plus Document layouts for "documents",
 * and barcode label profiles, barcode printer profiles and BarcodeLabel layouts for any other
 * scope. Config JSON passes through PrintProfileFiles.Clean along with the IncludeCompanyDetails
 * flag. Built-in profiles can be appended, and the result is wrapped in a versioned file envelope.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Reports;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Printing.Portable;

public class ExportPrintProfilesQueryHandler : IRequestHandler<ExportPrintProfilesQuery, PrintProfileFile>
{
    private readonly IApplicationDbContext _db;

    public ExportPrintProfilesQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<PrintProfileFile> Handle(ExportPrintProfilesQuery request, CancellationToken ct)
    {
        var scope = PrintProfileFiles.NormaliseScope(request.Scope);
        // Empty Guids are dropped and duplicates collapse. An empty set means every record is
        // exported, so a request holding only Guid.Empty exports all records rather than none.
        var ids   = request.Ids?.Where(i => i != Guid.Empty).ToHashSet() ?? new HashSet<Guid>();
        var items = new List<PrintProfileFileItem>();

        // OnlyBuiltIns skips every database read, so the file then holds only built-ins.
        if (!request.OnlyBuiltIns && scope == "reports")
        {
            var reports = await _db.CustomReports.AsNoTracking()
                .Where(r => r.CompanyId == request.CompanyId)
                .OrderBy(r => r.Name)
                .ToListAsync(ct);
            // Filtering by id happens in memory, after all of the company's rows are loaded.
            items.AddRange(reports
                .Where(r => ids.Count == 0 || ids.Contains(r.Id))
                .Select(r => new PrintProfileFileItem("report", r.Name, null, r.DefinitionJson, false, r.Description)));
        }
        else if (!request.OnlyBuiltIns)
        {
            // Selects which PrintLayouts rows join the export. For example, scope "documents"
            // matches layouts whose Kind is "Document".
            var kind = scope == "documents" ? "Document" : "BarcodeLabel";

            if (scope == "documents")
            {
                var templates = await _db.InvoicePrintTemplates.AsNoTracking()
                    .Where(t => t.CompanyId == request.CompanyId)
                    .OrderBy(t => t.Name)
                    .ToListAsync(ct);
                items.AddRange(templates
                    .Where(p => ids.Count == 0 || ids.Contains(p.Id))
                    .Select(p => new PrintProfileFileItem("invoice-profile", p.Name, null,
                        PrintProfileFiles.Clean("invoice-profile", p.ConfigJson, request.IncludeCompanyDetails), false, null)));
            }
            else
            {
                var labels = await _db.BarcodeLabelProfiles.AsNoTracking()
                    .Where(t => t.CompanyId == request.CompanyId)
                    .OrderBy(t => t.Name)
                    .ToListAsync(ct);
                items.AddRange(labels
                    .Where(p => ids.Count == 0 || ids.Contains(p.Id))
                    .Select(p => new PrintProfileFileItem("barcode-label-profile", p.Name, null,
                        PrintProfileFiles.Clean("barcode-label-profile", p.ConfigJson, request.IncludeCompanyDetails), false, null)));

                var printers = await _db.BarcodePrinterProfiles.AsNoTracking()
                    .Where(t => t.CompanyId == request.CompanyId)
                    .OrderBy(t => t.Name)
                    .ToListAsync(ct);
                items.AddRange(printers
                    .Where(p => ids.Count == 0 || ids.Contains(p.Id))
                    .Select(p => new PrintProfileFileItem("barcode-printer-profile", p.Name, null,
                        PrintProfileFiles.Clean("barcode-printer-profile", p.ConfigJson, request.IncludeCompanyDetails), false, null)));
            }

            var layouts = await _db.PrintLayouts.AsNoTracking()
                .Where(l => l.CompanyId == request.CompanyId && l.Kind == kind)
                .OrderBy(l => l.Name)
                .ToListAsync(ct);
            items.AddRange(layouts
                .Where(l => ids.Count == 0 || ids.Contains(l.Id))
                .Select(l => new PrintProfileFileItem("layout", l.Name, l.Kind, l.LayoutJson, false, null)));
        }

        // Built-ins are appended after the saved items and are not filtered by ids.
        if ((request.BuiltIns || request.OnlyBuiltIns))
            items.AddRange(PrintProfileFiles.BuiltIns(scope));

        // The exception is raised only when ids were given, nothing matched, and no built-ins were
        // requested. In every other case an empty Profiles list is returned without error.
        if (ids.Count > 0 && items.Count == 0 && !request.BuiltIns && !request.OnlyBuiltIns)
            throw new FluentValidation.ValidationException("None of the chosen profiles were found.");

        // ExportedAtUtc records the moment of this call. Format, Version and Source are fixed
        // constants.
        return new PrintProfileFile(
            Format: "ElraTro.PrintProfiles",
            Version: 1,
            ExportedAtUtc: DateTimeOffset.UtcNow,
            Source: "ElraTro",
            Profiles: items);
    }
}
