namespace BranoRel.Application.Features.Designer.Layouts;

/// <summary>
/// Compact row shape returned by <see cref="ListPrintLayoutsQuery"/> — payload + canvas omitted for
/// list performance. Records are sorted by <c>(Kind, Name)</c> by the handler.
/// </summary>
public record PrintLayoutSummaryDto(
    Guid Id,
    string Name,
    string Kind,
    IReadOnlyList<string> DefaultFor,
    bool IsActive,
    DateTimeOffset? LastModifiedAtUtc);
