using System.Globalization;
using System.Text;

namespace ElraTro.Desktop.Core.Printing;

/// <summary>
/// One-dimensional barcodes as module patterns (true = bar): EAN-13 for "EAN13", Code 128 (set B)
/// for any other symbology.
/// </summary>
public static class LinearBarcode
{
    /// <summary>The modules for <paramref name="code"/>, or null when the code cannot be drawn in
    /// the symbology (not 12/13 valid digits for EAN-13, a character outside printable ASCII for
    /// Code 128, or an empty code).</summary>
    public static bool[]? Modules(string code, string symbology)
        => string.Equals(symbology, "EAN13", StringComparison.OrdinalIgnoreCase) ? Ean13(code) : Code128(code);

    /// <summary>The 13 EAN digits: 12 digits get their check digit, 13 digits are kept when
    /// their check digit is right; anything else is null.</summary>
    public static string? Ean13Digits(string code)
    {
        var c = (code ?? string.Empty).Trim();
        if (c.Length is not (12 or 13) || !c.All(char.IsAsciiDigit)) return null;
        var sum = 0;
        for (var i = 0; i < 12; i++) sum += (c[i] - '0') * (i % 2 == 0 ? 1 : 3);
        var check = (char)('0' + (10 - sum % 10) % 10);
        if (c.Length == 13) return c[12] == check ? c : null;
        return c + check;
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

    // ---- EAN-13 ------------------------------------------------------------------------

    private static readonly string[] EanL = ["0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011"];
    private static readonly string[] EanG = ["0100111", "0110011", "0011011", "0100001", "0011101", "0111001", "0000101", "0010001", "0001001", "0010111"];
    private static readonly string[] EanR = ["1110010", "1100110", "1101100", "1000010", "1011100", "1001110", "1010000", "1000100", "1001000", "1110100"];
    private static readonly string[] EanParity = ["LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG", "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL"];

    private static bool[]? Ean13(string code)
    {
        if (Ean13Digits(code) is not { } d) return null;
        var sb = new StringBuilder("101");
        var parity = EanParity[d[0] - '0'];
        for (var i = 1; i <= 6; i++) sb.Append(parity[i - 1] == 'L' ? EanL[d[i] - '0'] : EanG[d[i] - '0']);
        sb.Append("01010");
        for (var i = 7; i <= 12; i++) sb.Append(EanR[d[i] - '0']);
        sb.Append("101");
        return sb.ToString().Select(ch => ch == '1').ToArray();
    }

    // ---- Code 128 ----------------------------------------------------------------------

    // Bar/space widths of symbol values 0-105, then the stop pattern.
    private static readonly string[] Code128Widths =
    [
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112",
    ];

    private const int StartB = 104;
    private const int Stop = 106;

    private static bool[]? Code128(string code)
    {
        if (string.IsNullOrEmpty(code) || code.Any(ch => ch is < ' ' or > '~')) return null;
        var values = new List<int> { StartB };
        values.AddRange(code.Select(ch => ch - ' '));
        var checksum = StartB;
        for (var i = 1; i < values.Count; i++) checksum += i * values[i];
        values.Add(checksum % 103);
        values.Add(Stop);

        var modules = new List<bool>();
        foreach (var v in values)
        {
            var bar = true;
            foreach (var w in Code128Widths[v])
            {
                for (var k = 0; k < w - '0'; k++) modules.Add(bar);
                bar = !bar;
            }
        }
        return modules.ToArray();
    }
}
