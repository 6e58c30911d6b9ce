using System.Globalization;
using System.Text;
using ZXing;
using ZXing.QrCode.Internal;

namespace BranoRel.Application.Features.Designer.Barcodes;

/// <summary>
/// A QR Code symbol for the print designer, encoded by ZXing.Net (UTF-8 text).
/// </summary>
public sealed class QrCode
{
    private static readonly ErrorCorrectionLevel[] Levels = { ErrorCorrectionLevel.L, ErrorCorrectionLevel.M, ErrorCorrectionLevel.Q, ErrorCorrectionLevel.H };
    private readonly ByteMatrix _modules;

    private QrCode(ByteMatrix modules) => _modules = modules;

    /// <summary>Modules per side (21 for version 1, 177 for version 40).</summary>
    public int Size => _modules.Width;

    /// <summary>Encodes UTF-8 text in the smallest version that holds it. Throws
    /// <see cref="ArgumentException"/> when the text is too long for any version.</summary>
    public static QrCode EncodeText(string text, QrEcc ecc)
    {
        var hints = new Dictionary<EncodeHintType, object> { [EncodeHintType.CHARACTER_SET] = "UTF-8" };
        try { return new QrCode(ZXing.QrCode.Internal.Encoder.encode(text ?? string.Empty, Levels[(int)ecc], hints).Matrix); }
        catch (WriterException e) { throw new ArgumentException("The text is too long for a QR code.", nameof(text), e); }
    }

    /// <summary>The symbol as an SVG with <paramref name="border"/> light modules around it.</summary>
    public string ToSvg(int border)
    {
        if (border < 0) throw new ArgumentOutOfRangeException(nameof(border));
        int dim = Size + border * 2;
        var sb = new StringBuilder();
        sb.Append(CultureInfo.InvariantCulture,
            $"<svg xmlns=\"http://www.w3.org/2000/svg\" version=\"1.1\" viewBox=\"0 0 {dim} {dim}\" stroke=\"none\">");
        sb.Append("<rect width=\"100%\" height=\"100%\" fill=\"#FFFFFF\"/><path d=\"");
        for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
                if (_modules[x, y] == 1)
                    sb.Append(CultureInfo.InvariantCulture, $"M{x + border},{y + border}h1v1h-1z");
        sb.Append("\" fill=\"#000000\"/></svg>");
        return sb.ToString();
    }
}
