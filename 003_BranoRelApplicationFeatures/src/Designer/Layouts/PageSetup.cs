namespace BranoRel.Application.Features.Designer.Layouts;

/// <summary>
/// The paper of a layout, in millimetres: size, margins, body font and copies; for a barcode
/// label layout also the label size and how many labels go across and down a sheet.
/// A height of 0 is a continuous roll.
/// </summary>
public sealed class PageSetup
{
    public decimal WidthMm { get; set; } = 210m;
    public decimal HeightMm { get; set; } = 297m;
    public decimal MarginTopMm { get; set; } = 10m;
    public decimal MarginBottomMm { get; set; } = 10m;
    public decimal MarginLeftMm { get; set; } = 10m;
    public decimal MarginRightMm { get; set; } = 10m;
    public string? FontFamily { get; set; } = "Arial";
    public decimal FontSizePt { get; set; } = 9m;
    /// <summary>Copies of each document, 1 - 5.</summary>
    public int Copies { get; set; } = 1;
    /// <summary>The table on the last page runs down to the page footer.</summary>
    public bool FillPage { get; set; }

    public decimal LabelWidthMm { get; set; } = 50m;
    public decimal LabelHeightMm { get; set; } = 25m;
    public int Across { get; set; } = 1;
    public int Down { get; set; } = 1;
    public decimal GapXMm { get; set; }
    public decimal GapYMm { get; set; }
}
