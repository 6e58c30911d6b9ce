using System.Globalization;
using System.Text;

namespace BranoRel.Application.Features.Designer.Barcodes;

/// <summary>
/// One-dimensional barcodes for the print designer: Code 128 (set B) and EAN-13, as a row of
/// modules (true = bar) and as an SVG that stretches to its box.
/// </summary>
public static class LinearBarcode
{
    // Bar/space widths of the Code 128 symbols 0..105, then the stop symbol.
    private static readonly string[] Code128Widths =
    {
        "212222","222122","222221","121223","121322","131222","122213","122312","132212","221213",
        "221312","231212","112232","122132","122231","113222","123122","123221","223211","221132",
        "221231","213212","223112","312131","311222","321122","321221","312212","322112","322211",
        "212123","212321","232121","111323","131123","131321","112313","132113","132311","211313",
        "231113","231311","112133","112331","132131","113123","113321","133121","313121","211331",
        "231131","213113","213311","213131","311123","311321","331121","312113","312311","332111",
        "314111","221411","431111","111224","111422","121124","121421","141122","141221","112214",
        "112412","122114","122411","142112","142211","241211","221114","413111","241112","134111",
        "111242","121142","121241","114212","124112","124211","411212","421112","421211","212141",
        "214121","412121","111143","111341","131141","114113","114311","411113","411311","113141",
        "114131","311141","411131","211412","211214","211232","2331112",
    };
    private const int StartB = 104, Stop = 106;

    private static readonly string[] EanL =
        { "0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011" };
    private static readonly string[] EanG =
        { "0100111", "0110011", "0011011", "0100001", "0011101", "0111001", "0000101", "0010001", "0001001", "0010111" };
    private static readonly string[] EanR =
        { "1110010", "1100110", "1101100", "1000010", "1011100", "1001110", "1010000", "1000100", "1001000", "1110100" };
    private static readonly string[] EanParity =
        { "LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG", "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL" };

    /// <summary>
    /// The modules of <paramref name="text"/> in the given symbology (code128 when blank or
    /// unknown); null when the text cannot be encoded in it.
    /// </summary>
    public static bool[]? Modules(string text, string? symbology)
    {
        if (string.IsNullOrEmpty(text)) return null;
        return (symbology ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "ean13" => Ean13(text),
            _ => Code128(text),
        };
    }

    private static bool[]? Code128(string text)
    {
        var symbols = new List<int> { StartB };
        foreach (char c in text)
        {
            if (c < 32 || c > 126) return null;
            symbols.Add(c - 32);
        }
        int check = StartB;
        for (int i = 1; i < symbols.Count; i++) check += i * symbols[i];
        symbols.Add(check % 103);
        symbols.Add(Stop);

        var modules = new List<bool>();
        foreach (int s in symbols)
        {
            bool bar = true;
            foreach (char w in Code128Widths[s])
            {
                for (int k = 0; k < w - '0'; k++) modules.Add(bar);
                bar = !bar;
            }
        }
        return modules.ToArray();
    }

    private static bool[]? Ean13(string text)
    {
        string digits = text.Trim();
        if (digits.Length is not (12 or 13) || !digits.All(char.IsAsciiDigit)) return null;
        int sum = 0;
        for (int i = 0; i < 12; i++) sum += (digits[i] - '0') * (i % 2 == 0 ? 1 : 3);
        char check = (char)('0' + (10 - sum % 10) % 10);
        if (digits.Length == 13 && digits[12] != check) return null;
        if (digits.Length == 12) digits += check;

        var sb = new StringBuilder("101");
        string parity = EanParity[digits[0] - '0'];
        for (int i = 1; i <= 6; i++)
            sb.Append(parity[i - 1] == 'L' ? EanL[digits[i] - '0'] : EanG[digits[i] - '0']);
        sb.Append("01010");
        for (int i = 7; i <= 12; i++) sb.Append(EanR[digits[i] - '0']);
        sb.Append("101");
        return sb.ToString().Select(ch => ch == '1').ToArray();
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
