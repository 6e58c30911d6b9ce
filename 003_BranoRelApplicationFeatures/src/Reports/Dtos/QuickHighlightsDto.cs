namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Top-level DTO for the Quick Highlights embedded panel.
/// Contains an ordered list of <see cref="QuickHighlightDto"/> findings (2-4 typically)
/// plus the reference date the insights were computed for.
///
/// Degrades honestly: always returns at least one item (the "nothing pressing" finding
/// when no specific signal fires). Never an empty list or a silence page.
/// </summary>
/// <param name="AsOfDate">Date the highlights were computed for.</param>
/// <param name="Highlights">
/// Ordered list of findings (2-4 typically). The surface always has at least one item.
/// </param>
public record QuickHighlightsDto(
    DateOnly AsOfDate,
    IReadOnlyList<QuickHighlightDto> Highlights);
