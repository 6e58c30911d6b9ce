namespace BranoRel.Application.Features.Designer.Layouts;

/// <summary>
/// Full print-layout record including the LayoutJson body. Returned by
/// <see cref="CreatePrintLayoutCommand"/>, <see cref="UpdatePrintLayoutCommand"/>,
/// <see cref="GetPrintLayoutQuery"/> and <see cref="GetDefaultPrintLayoutQuery"/>.
/// </summary>
public record PrintLayoutDto(
    Guid Id,
    string Name,
    string Kind,
    IReadOnlyList<string> DefaultFor,
    bool IsActive,
    string LayoutJson,
    DateTimeOffset? LastModifiedAtUtc);
