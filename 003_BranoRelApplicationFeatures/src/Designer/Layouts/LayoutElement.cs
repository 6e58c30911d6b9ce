namespace BranoRel.Application.Features.Designer.Layouts;

/// <summary>
/// One element placed in a band (<see cref="ElementTypes"/>); position and size in millimetres
/// from the band's top-left corner.
/// </summary>
public sealed class LayoutElement
{
    public string Id { get; set; } = PrintLayoutEditing.NewId();
    public string Type { get; set; } = ElementTypes.Text;
    public decimal X { get; set; }
    public decimal Y { get; set; }
    public decimal W { get; set; }
    public decimal H { get; set; }

    /// <summary>Literal text (with <c>{Name}</c> merge fields), or the prefix of a field / formula.</summary>
    public string? Text { get; set; }
    public string? Field { get; set; }
    public string? Formula { get; set; }
    public string? Format { get; set; }
    public string? Suffix { get; set; }
    public bool HideWhenZero { get; set; }
    /// <summary>"Print only when" formula; blank prints always.</summary>
    public string? VisibleWhen { get; set; }

    public string? FontFamily { get; set; }
    public decimal? FontSizePt { get; set; }
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    public string? Color { get; set; }
    public string? Background { get; set; }
    /// <summary>left / center / right.</summary>
    public string? Align { get; set; }
    /// <summary>top / middle / bottom.</summary>
    public string? VAlign { get; set; }
    public bool Wrap { get; set; }

    public decimal BorderPt { get; set; }
    /// <summary>Any of t, l, b, r; blank means all four.</summary>
    public string? BorderSides { get; set; }
    public string? BorderColor { get; set; }
    public decimal LinePt { get; set; }
    /// <summary>solid / dashed / dotted.</summary>
    public string? LineStyle { get; set; }

    /// <summary>A data-URI picture, or "company-logo".</summary>
    public string? ImageData { get; set; }
    /// <summary>code128 / ean13.</summary>
    public string? Symbology { get; set; }
    public bool ShowBarcodeText { get; set; }
}
