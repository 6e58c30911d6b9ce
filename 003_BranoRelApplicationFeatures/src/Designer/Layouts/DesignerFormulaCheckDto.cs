namespace BranoRel.Application.Features.Designer.Layouts;

/// <summary>
/// Result of validating an expression formula. <see cref="Ok"/> is true when every simple field
/// reference resolves against the supplied sample data AND the templates engine can evaluate the
/// expression to a non-empty string. <see cref="UnknownFields"/> lists any flatten-keys referenced
/// by the formula that aren't present in the sample.
/// </summary>
public record DesignerFormulaCheckDto(
    bool Ok,
    string? Error,
    IReadOnlyList<string> UnknownFields,
    string? SampleValue);
