namespace BranoRel.Application.Features.Designer.Layouts;

/// <summary>Did a Designer formula compile, and if it did, what would it show you?</summary>
public sealed record DesignerFormulaCheckDto(
    bool Valid,
    string? Error,
    IReadOnlyList<string> UnknownFields,
    string? Preview);
