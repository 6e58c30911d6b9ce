namespace BranoRel.Application.Features.Designer.Reports;

/// <summary>All data the report designer needs, in one round trip: the sources, the
/// expression-function catalogue, and the pre-built templates.</summary>
public record ReportDesignerCatalogDto(
    IReadOnlyList<ReportSourceDto> Sources,
    IReadOnlyCollection<string> Functions,
    IReadOnlyList<ReportTemplateDto> Templates);
