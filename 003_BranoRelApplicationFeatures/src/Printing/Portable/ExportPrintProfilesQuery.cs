using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.Printing.Portable;

/// <summary>
/// Exports print profiles as one portable <c>.erpprint</c> file.
/// </summary>
public record ExportPrintProfilesQuery(
    Guid CompanyId,
    string Scope,
    List<Guid>? Ids = null,
    bool BuiltIns = false,
    bool IncludeCompanyDetails = false,
    bool OnlyBuiltIns = false) : IRequest<PrintProfileFile>, ICompanyScopedRequest;
