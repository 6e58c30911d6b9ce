using System.Globalization;
using System.Text;
using ZXing;
using ZXing.OneD;

namespace BranoRel.Application.Features.Designer.Barcodes;

/// <summary>
/// One-dimensional barcodes for the print designer, encoded by ZXing.Net: Code 128 (set B) and
/// EAN-13, as a row of modules (true = bar) and as an SVG that stretches to its box.
/// </summary>
public static class LinearBarcode
{
    private static readonly Dictionary<EncodeHintType, object> CodeSetB = new() { [EncodeHintType.FORCE_CODE_SET] = "B" };

    /// <summary>
    /// The modules of <paramref name="text"/> in the given symbology (code128 when blank or
    /// unknown); null when the text cannot be encoded in it.
    /// </summary>
    public static bool[]? Modules(string text, string? symbology)
    {
        if (string.IsNullOrEmpty(text)) return null;
        try
        {
            return (symbology ?? string.Empty).Trim().ToLowerInvariant() == "ean13"
                ? new EAN13Writer().encode(text.Trim())
                : new Code128Writer().encode(text, CodeSetB);
        }
        catch (ArgumentException) { return null; }
    }

    /// <summary>The modules as an SVG whose bars stretch to the box it is put in.</summary>
    public static string Svg(bool[] modules, string cssClass)
    {
        var sb = new StringBuilder();
        sb.Append(CultureInfo.InvariantCulture,
            $"<svg class=\"{System.Net.WebUtility.HtmlEncode(cssClass)}\" xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {modules.Length} 10\" preserveAspectRatio=\"none\"><path fill=\"#000\" d=\"");
        for (int x = 0; x < modules.Length;)
        {
            if (!modules[x]) { x++; continue; }
            int w = 1;
            while (x + w < modules.Length && modules[x + w]) w++;
            sb.Append(CultureInfo.InvariantCulture, $"M{x},0h{w}v10h-{w}z");
            x += w;
        }
        sb.Append("\"/></svg>");
        return sb.ToString();
    }
}
