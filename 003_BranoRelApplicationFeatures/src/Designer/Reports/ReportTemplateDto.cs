/*
 * Describes a pre-built report template, whose Group defaults to "Other" when not given.
 */
namespace BranoRel.Application.Features.Designer.Reports;

public record ReportTemplateDto(string Key, string Name, string Description, string DefinitionJson, string Group = "Other");
