using System.Globalization;
using System.Text;
using ZXing;
using ZXing.OneD;

namespace ElraTro.Desktop.Core.Printing;

/// <summary>
/// One-dimensional barcodes as module patterns (true = bar), encoded by ZXing.Net: EAN-13 for
/// "EAN13", Code 128 (set B) for any other symbology.
/// </summary>
public static class LinearBarcode
{
    private static readonly Dictionary<EncodeHintType, object> CodeSetB = new() { [EncodeHintType.FORCE_CODE_SET] = "B" };

    /// <summary>The modules for <paramref name="code"/>, or null when the code cannot be drawn in
    /// the symbology (not 12/13 valid digits for EAN-13, a character outside set B for
    /// Code 128, or an empty code).</summary>
    public static bool[]? Modules(string code, string symbology)
    {
        if (string.Equals(symbology, "EAN13", StringComparison.OrdinalIgnoreCase))
            return Ean13Digits(code) is { } d ? new EAN13Writer().encode(d) : null;
        try { return new Code128Writer().encode(code, CodeSetB); }
        catch (ArgumentException) { return null; }
    }

    /// <summary>The 13 EAN digits: 12 digits get their check digit, 13 digits are kept when
    /// their check digit is right; anything else is null.</summary>
    public static string? Ean13Digits(string code)
    {
        var c = (code ?? string.Empty).Trim();
        if (c.Length is not (12 or 13) || !c.All(char.IsAsciiDigit)) return null;
        var full = OneDimensionalCodeWriter.CalculateChecksumDigitModulo10(c[..12]);
        return c.Length == 12 || c == full ? full : null;
    }

    /// <summary>The modules as an SVG that stretches to its box (one unit per module).</summary>
    public static string Svg(bool[] modules, string cssClass)
    {
        var sb = new StringBuilder();
        sb.Append("<svg class=\"").Append(cssClass).Append("\" xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 ")
          .Append(modules.Length.ToString(CultureInfo.InvariantCulture))
          .Append(" 1\" preserveAspectRatio=\"none\" shape-rendering=\"crispEdges\"><path d=\"");
        for (var x = 0; x < modules.Length;)
        {
            if (!modules[x]) { x++; continue; }
            var w = 0;
            while (x + w < modules.Length && modules[x + w]) w++;
            sb.Append('M').Append(x.ToString(CultureInfo.InvariantCulture)).Append(",0h")
              .Append(w.ToString(CultureInfo.InvariantCulture)).Append("v1h-").Append(w.ToString(CultureInfo.InvariantCulture)).Append('z');
            x += w;
        }
        sb.Append("\" fill=\"#000000\"/></svg>");
        return sb.ToString();
    }
}
