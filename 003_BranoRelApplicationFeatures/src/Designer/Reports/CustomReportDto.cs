namespace BranoRel.Application.Features.Designer.Reports;

/// <summary>A custom report, with its definition.</summary>
public record CustomReportDto(Guid Id, string Name, string Source, string? Description,
    string DefinitionJson, DateTimeOffset? LastModifiedAtUtc);
