namespace BranoRel.Application.Features.Designer.Layouts;

/// <summary>
/// One band of a layout (<see cref="BandKinds"/>). A detail band prints once per row of its
/// <see cref="Source"/>, with its <see cref="HeaderElements"/> as the column header.
/// </summary>
public sealed class LayoutBand
{
    public string Kind { get; set; } = BandKinds.Header;
    /// <summary>The rows of a detail band (<see cref="DetailSources"/>); null means items.</summary>
    public string? Source { get; set; }
    public decimal HeightMm { get; set; }
    public decimal HeaderHeightMm { get; set; }
    /// <summary>A row grows so a long wrapped value is not cut off.</summary>
    public bool CanGrow { get; set; }
    public bool ZebraRows { get; set; }
    /// <summary>The band scales with the page width when the page changes.</summary>
    public bool StretchToWidth { get; set; }
    /// <summary>"Print only when" formula; blank prints always.</summary>
    public string? VisibleWhen { get; set; }
    public List<LayoutElement> Elements { get; set; } = new();
    public List<LayoutElement> HeaderElements { get; set; } = new();
}
