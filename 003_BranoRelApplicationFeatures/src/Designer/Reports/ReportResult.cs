/*
 * Records for returning a built report: column descriptions, and rows that carry a kind, a nesting
 * level, an optional group label and count, raw values and optional display strings.
 */
namespace BranoRel.Application.Features.Designer.Reports;

// Flat result rows keyed by column Id.
public record ReportResultColumnDto(
    string Id,
    string Label,
    string Type,
    string? Format,
    string Align,
    int Width,
    string? Total);

public record ReportResultRowDto(
    string Kind,
    int Level,
    string? GroupLabel,
    IReadOnlyList<object?> Values,
    IReadOnlyList<string?>? Display,
    int? Count);
