namespace BranoRel.Application.Features.Designer.Reports;

/// <summary>A custom report as the list shows it — the identity and a glance at what it covers,
/// without its definition.</summary>
public record CustomReportSummaryDto(Guid Id, string Name, string Source, string? Description,
    DateTimeOffset? LastModifiedAtUtc);
