namespace BranoRel.Application.Features.Designer.Layouts;

/// <summary>
/// Aggregate response for the designer sidebar — fields + functions + default-for choices in one
/// payload so the host renders the entire catalogue from a single round-trip.
/// </summary>
public record DesignerCatalogDto(
    IReadOnlyList<DesignerFieldDto> Fields,
    IReadOnlyCollection<string> Functions,
    IReadOnlyList<string> DefaultForChoices);
