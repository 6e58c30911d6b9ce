/*
 * Builds the designer catalog in memory from the report sources, the expression function names in
 * alphabetical order, and the templates, without using the database.
 */
using BranoRel.Application.Features.Designer.Expressions;
using MediatR;

namespace BranoRel.Application.Features.Designer.Reports;

public record GetReportDesignerCatalogQuery : IRequest<ReportDesignerCatalogDto>;

public class GetReportDesignerCatalogQueryHandler : IRequestHandler<GetReportDesignerCatalogQuery, ReportDesignerCatalogDto>
{
    /// <summary>
    /// Task.FromResult wraps the synchronous result, so the cancellation token is never checked.
    /// </summary>
    public Task<ReportDesignerCatalogDto> Handle(GetReportDesignerCatalogQuery request, CancellationToken ct)
        => Task.FromResult(new ReportDesignerCatalogDto(
            ReportSourceData.Catalog(),
            DesignerExpression.FunctionNames.OrderBy(n => n).ToList(),
            ReportTemplates.All()));
}
