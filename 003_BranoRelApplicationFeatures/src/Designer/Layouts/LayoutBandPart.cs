using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Designer.Layouts;

/// <summary>
/// Which side of the page a band lives on: the item Table's Body band
/// or a PageSetup column's Header band.
/// </summary>
public enum LayoutBandPart
{
    /// <summary>The Table's body band — the item rows themselves.</summary>
    Body,
    /// <summary>A PageSetup column's header band.</summary>
    Header,
}
