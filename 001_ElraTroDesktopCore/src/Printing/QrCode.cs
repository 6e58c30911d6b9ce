using System.Globalization;
using System.Text;
using ZXing;
using ZXing.QrCode.Internal;

namespace ElraTro.Desktop.Core.Printing;

/// <summary>QR error-correction level.</summary>
public enum QrEcc { Low, Medium, Quartile, High }

/// <summary>
/// A QR Code holding text as UTF-8 (encoded by ZXing.Net): the smallest version that fits
/// at the given error-correction level, with the mask of lowest penalty unless one is given.
/// </summary>
public sealed class QrCode
{
    private static readonly ErrorCorrectionLevel[] Levels = [ErrorCorrectionLevel.L, ErrorCorrectionLevel.M, ErrorCorrectionLevel.Q, ErrorCorrectionLevel.H];
    private readonly ByteMatrix _matrix;

    private QrCode(ZXing.QrCode.Internal.QRCode code) => (Version, _matrix) = (code.Version.VersionNumber, code.Matrix);

    public int Version { get; }

    /// <summary>Modules per side (21 to 177).</summary>
    public int Size => _matrix.Width;

    /// <summary>True for a dark module; false for a light one and for any point outside the symbol.</summary>
    public bool this[int x, int y] => x >= 0 && x < Size && y >= 0 && y < Size && _matrix[x, y] == 1;

    /// <summary>Encodes <paramref name="text"/>; <paramref name="mask"/> -1 picks the best mask.</summary>
    /// <exception cref="ArgumentException">The text is too long for a version-40 code.</exception>
    public static QrCode EncodeText(string text, QrEcc ecc, int mask = -1)
    {
        var hints = new Dictionary<EncodeHintType, object> { [EncodeHintType.CHARACTER_SET] = "UTF-8" };
        if (mask != -1) hints[EncodeHintType.QR_MASK_PATTERN] = mask;
        try { return new QrCode(ZXing.QrCode.Internal.Encoder.encode(text ?? string.Empty, Levels[(int)ecc], hints)); }
        catch (WriterException e) { throw new ArgumentException("The text is too long for a QR code.", nameof(text), e); }
    }

    /// <summary>The code as an SVG image, with <paramref name="border"/> light modules around it.</summary>
    public string ToSvg(int border)
    {
        var dim = (Size + border * 2).ToString(CultureInfo.InvariantCulture);
        var sb = new StringBuilder();
        sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" version=\"1.1\" viewBox=\"0 0 ").Append(dim).Append(' ').Append(dim)
          .Append("\" stroke=\"none\" shape-rendering=\"crispEdges\"><rect width=\"100%\" height=\"100%\" fill=\"#FFFFFF\"/><path d=\"");
        for (var y = 0; y < Size; y++)
            for (var x = 0; x < Size; x++)
                if (this[x, y])
                    sb.Append('M').Append((x + border).ToString(CultureInfo.InvariantCulture)).Append(',')
                      .Append((y + border).ToString(CultureInfo.InvariantCulture)).Append("h1v1h-1z");
        sb.Append("\" fill=\"#000000\"/></svg>");
        return sb.ToString();
    }
}
