namespace BranoRel.Application.Features.Designer.Layouts;

/// <summary>A print layout — a sheet's rendering, stored as JSON (<c>LayoutJson</c>).</summary>
public sealed record PrintLayoutDto(
    Guid Id,
    Guid CompanyId,
    string Name,
    string Kind,
    bool IsDefault,
    bool IsActive,
    string LayoutJson,
    Guid? BaseLayoutId,
    int Version,
    DateTimeOffset? UpdatedAt);
