/*
 * Builds a preview of importing print profiles from file text into one company. It normalises the
 * requested scope, parses the file and loads the names already in use for that company. It then
 * reports each profile's position, type, kind and name, whether that name is taken, a suggested
 * copy name and any problem found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Designer.Layouts;

namespace BranoRel.Application.Features.Printing.Portable
{
    public record PreviewPrintProfileImportQuery(
        Guid CompanyId, string Scope, string FileText
    ) : IRequest<List<PrintProfileImportPreviewItemDto>>, ICompanyScopedRequest;

    public class PreviewPrintProfileImportQueryHandler
        : IRequestHandler<PreviewPrintProfileImportQuery, List<PrintProfileImportPreviewItemDto>>
    {
        private readonly IApplicationDbContext _db;
        public PreviewPrintProfileImportQueryHandler(IApplicationDbContext db) { _db = db; }

        public async Task<List<PrintProfileImportPreviewItemDto>> Handle(
            PreviewPrintProfileImportQuery request, CancellationToken ct)
        {
            var defaultScope = PrintProfileFiles.NormaliseScope(request.Scope);
            var file = PrintProfileFiles.Parse(request.FileText);
            var names = await ImportNames.LoadAsync(_db, request.CompanyId, ct);

            var result = new List<PrintProfileImportPreviewItemDto>();
            for (int i = 0; i < file.Profiles.Count; i++)
            {
                // The normalised request scope is passed in as the default; a non-null problem
                // marks the entry unusable.
                var (type, kind, name, problem) = ImportNames.Check(file.Profiles[i], defaultScope);
                var taken = names.For(type, kind);
                // Names are compared ignoring case, so "Invoice" clashes with "invoice"; an entry
                // with a problem is never reported as existing.
                bool exists = problem == null && taken.Contains(name, StringComparer.OrdinalIgnoreCase);
                // With a problem, the raw name is returned instead of a free name limited to the
                // type's maximum length.
                string? copy = problem == null
                    ? DesignerSaveRules.NextFreeName(name, taken, ImportNames.MaxName(type))
                    : name;
                // Index is the profile's position in the parsed file's profile list.
                result.Add(new PrintProfileImportPreviewItemDto(i, type, kind, name, exists, copy, problem));
            }
            return result;
        }
    }
}
