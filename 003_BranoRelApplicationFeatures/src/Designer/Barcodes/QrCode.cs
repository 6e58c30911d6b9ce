using System.Globalization;
using System.Text;

namespace BranoRel.Application.Features.Designer.Barcodes;

/// <summary>
/// A QR Code symbol (ISO/IEC 18004, byte mode, versions 1 - 40) for the print designer.
/// </summary>
public sealed class QrCode
{
    // Error-correction codewords per block and number of blocks, by level (L, M, Q, H) and version.
    private static readonly int[][] EccCodewordsPerBlock =
    {
        new[] { -1,  7, 10, 15, 20, 26, 18, 20, 24, 30, 18, 20, 24, 26, 30, 22, 24, 28, 30, 28, 28, 28, 28, 30, 30, 26, 28, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30 },
        new[] { -1, 10, 16, 26, 18, 24, 16, 18, 22, 22, 26, 30, 22, 22, 24, 24, 28, 28, 26, 26, 26, 26, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28 },
        new[] { -1, 13, 22, 18, 26, 18, 24, 18, 22, 20, 24, 28, 26, 24, 20, 30, 24, 28, 28, 26, 30, 28, 30, 30, 30, 30, 28, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30 },
        new[] { -1, 17, 28, 22, 16, 22, 28, 26, 26, 24, 28, 24, 28, 22, 24, 24, 30, 28, 28, 26, 28, 30, 24, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30 },
    };
    private static readonly int[][] NumErrorCorrectionBlocks =
    {
        new[] { -1, 1, 1, 1, 1, 1, 2, 2, 2, 2, 4,  4,  4,  4,  4,  6,  6,  6,  6,  7,  8,  8,  9,  9, 10, 12, 12, 12, 13, 14, 15, 16, 17, 18, 19, 19, 20, 21, 22, 24, 25 },
        new[] { -1, 1, 1, 1, 2, 2, 4, 4, 4, 5, 5,  5,  8,  9,  9, 10, 10, 11, 13, 14, 16, 17, 17, 18, 20, 21, 23, 25, 26, 28, 29, 31, 33, 35, 37, 38, 40, 43, 45, 47, 49 },
        new[] { -1, 1, 1, 2, 2, 4, 4, 6, 6, 8, 8,  8, 10, 12, 16, 12, 17, 16, 18, 21, 20, 23, 23, 25, 27, 29, 34, 34, 35, 38, 40, 43, 45, 48, 51, 53, 56, 59, 62, 65, 68 },
        new[] { -1, 1, 1, 2, 4, 4, 4, 5, 6, 8, 8, 11, 11, 16, 16, 18, 16, 19, 21, 25, 25, 25, 34, 30, 32, 35, 37, 40, 42, 45, 48, 51, 54, 57, 60, 63, 66, 70, 74, 77, 81 },
    };

    private readonly bool[,] _modules;
    private readonly bool[,] _isFunction;
    private readonly int _version;
    private readonly QrEcc _ecc;

    /// <summary>Modules per side (21 for version 1, 177 for version 40).</summary>
    public int Size { get; }

    private QrCode(int version, QrEcc ecc, byte[] dataCodewords)
    {
        _version = version;
        _ecc = ecc;
        Size = version * 4 + 17;
        _modules = new bool[Size, Size];
        _isFunction = new bool[Size, Size];

        DrawFunctionPatterns();
        DrawCodewords(AddEccAndInterleave(dataCodewords));

        // The mask with the lowest penalty is kept.
        int best = 0;
        long minPenalty = long.MaxValue;
        for (int mask = 0; mask < 8; mask++)
        {
            ApplyMask(mask);
            DrawFormatBits(mask);
            long penalty = Penalty();
            if (penalty < minPenalty) { best = mask; minPenalty = penalty; }
            ApplyMask(mask);   // XOR again undoes it
        }
        ApplyMask(best);
        DrawFormatBits(best);
    }

    /// <summary>Encodes UTF-8 text in the smallest version that holds it; a higher level is
    /// used when it fits in the same version. Throws <see cref="ArgumentException"/> when the
    /// text is too long for any version.</summary>
    public static QrCode EncodeText(string text, QrEcc ecc)
    {
        byte[] data = Encoding.UTF8.GetBytes(text ?? string.Empty);
        int version = 1, usedBits = 0;
        for (; version <= 40; version++)
        {
            usedBits = 4 + (version <= 9 ? 8 : 16) + data.Length * 8;
            if (usedBits <= DataCodewords(version, ecc) * 8) break;
        }
        if (version > 40) throw new ArgumentException("The text is too long for a QR code.", nameof(text));

        foreach (var higher in new[] { QrEcc.Medium, QrEcc.Quartile, QrEcc.High })
            if (higher > ecc && usedBits <= DataCodewords(version, higher) * 8) ecc = higher;

        var bits = new List<bool>();
        void Append(int value, int length) { for (int i = length - 1; i >= 0; i--) bits.Add(((value >> i) & 1) != 0); }
        Append(0x4, 4);                                  // byte mode
        Append(data.Length, version <= 9 ? 8 : 16);
        foreach (byte b in data) Append(b, 8);

        int capacity = DataCodewords(version, ecc) * 8;
        Append(0, Math.Min(4, capacity - bits.Count));   // terminator
        Append(0, (8 - bits.Count % 8) % 8);
        for (int pad = 0xEC; bits.Count < capacity; pad ^= 0xEC ^ 0x11) Append(pad, 8);

        var codewords = new byte[bits.Count / 8];
        for (int i = 0; i < bits.Count; i++)
            if (bits[i]) codewords[i >> 3] |= (byte)(1 << (7 - (i & 7)));
        return new QrCode(version, ecc, codewords);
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
                if (_modules[y, x])
                    sb.Append(CultureInfo.InvariantCulture, $"M{x + border},{y + border}h1v1h-1z");
        sb.Append("\" fill=\"#000000\"/></svg>");
        return sb.ToString();
    }

    // ── Layout ───────────────────────────────────────────────────────────────────────

    private static int LevelIndex(QrEcc ecc) => ecc switch
    {
        QrEcc.Low => 0, QrEcc.Medium => 1, QrEcc.Quartile => 2, _ => 3,
    };

    private static int FormatBitsOf(QrEcc ecc) => ecc switch
    {
        QrEcc.Low => 1, QrEcc.Medium => 0, QrEcc.Quartile => 3, _ => 2,
    };

    private static int RawDataModules(int version)
    {
        int result = (16 * version + 128) * version + 64;
        if (version >= 2)
        {
            int numAlign = version / 7 + 2;
            result -= (25 * numAlign - 10) * numAlign - 55;
            if (version >= 7) result -= 36;
        }
        return result;
    }

    private static int DataCodewords(int version, QrEcc ecc) =>
        RawDataModules(version) / 8
        - EccCodewordsPerBlock[LevelIndex(ecc)][version] * NumErrorCorrectionBlocks[LevelIndex(ecc)][version];

    private void SetFunction(int x, int y, bool dark)
    {
        _modules[y, x] = dark;
        _isFunction[y, x] = true;
    }

    private void DrawFunctionPatterns()
    {
        for (int i = 0; i < Size; i++)
        {
            SetFunction(6, i, i % 2 == 0);
            SetFunction(i, 6, i % 2 == 0);
        }
        DrawFinder(3, 3);
        DrawFinder(Size - 4, 3);
        DrawFinder(3, Size - 4);

        int[] align = AlignmentPositions();
        int n = align.Length;
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++)
                if (!((i == 0 && j == 0) || (i == 0 && j == n - 1) || (i == n - 1 && j == 0)))
                    DrawAlignment(align[i], align[j]);

        DrawFormatBits(0);   // reserved now, written for real once the mask is chosen
        DrawVersion();
    }

    private void DrawFinder(int x, int y)
    {
        for (int dy = -4; dy <= 4; dy++)
            for (int dx = -4; dx <= 4; dx++)
            {
                int dist = Math.Max(Math.Abs(dx), Math.Abs(dy));
                int xx = x + dx, yy = y + dy;
                if (xx >= 0 && xx < Size && yy >= 0 && yy < Size)
                    SetFunction(xx, yy, dist != 2 && dist != 4);
            }
    }

    private void DrawAlignment(int x, int y)
    {
        for (int dy = -2; dy <= 2; dy++)
            for (int dx = -2; dx <= 2; dx++)
                SetFunction(x + dx, y + dy, Math.Max(Math.Abs(dx), Math.Abs(dy)) != 1);
    }

    private int[] AlignmentPositions()
    {
        if (_version == 1) return Array.Empty<int>();
        int numAlign = _version / 7 + 2;
        int step = (_version * 8 + numAlign * 3 + 5) / (numAlign * 4 - 4) * 2;
        var result = new int[numAlign];
        result[0] = 6;
        for (int i = numAlign - 1, pos = Size - 7; i >= 1; i--, pos -= step) result[i] = pos;
        return result;
    }

    private void DrawFormatBits(int mask)
    {
        int data = FormatBitsOf(_ecc) << 3 | mask;
        int rem = data;
        for (int i = 0; i < 10; i++) rem = (rem << 1) ^ ((rem >> 9) * 0x537);
        int bits = (data << 10 | rem) ^ 0x5412;

        for (int i = 0; i <= 5; i++) SetFunction(8, i, Bit(bits, i));
        SetFunction(8, 7, Bit(bits, 6));
        SetFunction(8, 8, Bit(bits, 7));
        SetFunction(7, 8, Bit(bits, 8));
        for (int i = 9; i < 15; i++) SetFunction(14 - i, 8, Bit(bits, i));

        for (int i = 0; i < 8; i++) SetFunction(Size - 1 - i, 8, Bit(bits, i));
        for (int i = 8; i < 15; i++) SetFunction(8, Size - 15 + i, Bit(bits, i));
        SetFunction(8, Size - 8, true);   // the dark module
    }

    private void DrawVersion()
    {
        if (_version < 7) return;
        int rem = _version;
        for (int i = 0; i < 12; i++) rem = (rem << 1) ^ ((rem >> 11) * 0x1F25);
        int bits = _version << 12 | rem;
        for (int i = 0; i < 18; i++)
        {
            bool bit = Bit(bits, i);
            int a = Size - 11 + i % 3, b = i / 3;
            SetFunction(a, b, bit);
            SetFunction(b, a, bit);
        }
    }

    private static bool Bit(int x, int i) => ((x >> i) & 1) != 0;

    // ── Error correction ─────────────────────────────────────────────────────────────

    private byte[] AddEccAndInterleave(byte[] data)
    {
        int level = LevelIndex(_ecc);
        int numBlocks = NumErrorCorrectionBlocks[level][_version];
        int blockEccLen = EccCodewordsPerBlock[level][_version];
        int rawCodewords = RawDataModules(_version) / 8;
        int numShortBlocks = numBlocks - rawCodewords % numBlocks;
        int shortBlockLen = rawCodewords / numBlocks;

        byte[] divisor = ReedSolomonDivisor(blockEccLen);
        var blocks = new List<byte[]>();
        for (int i = 0, k = 0; i < numBlocks; i++)
        {
            int len = shortBlockLen - blockEccLen + (i < numShortBlocks ? 0 : 1);
            var dat = data.Skip(k).Take(len).ToList();
            k += len;
            byte[] ecc = ReedSolomonRemainder(dat, divisor);
            if (i < numShortBlocks) dat.Add(0);
            dat.AddRange(ecc);
            blocks.Add(dat.ToArray());
        }

        var result = new List<byte>(rawCodewords);
        for (int i = 0; i < blocks[0].Length; i++)
            for (int j = 0; j < blocks.Count; j++)
                if (i != shortBlockLen - blockEccLen || j >= numShortBlocks)
                    result.Add(blocks[j][i]);
        return result.ToArray();
    }

    private static byte[] ReedSolomonDivisor(int degree)
    {
        var result = new byte[degree];
        result[degree - 1] = 1;
        int root = 1;
        for (int i = 0; i < degree; i++)
        {
            for (int j = 0; j < result.Length; j++)
            {
                result[j] = Multiply(result[j], root);
                if (j + 1 < result.Length) result[j] ^= result[j + 1];
            }
            root = Multiply(root, 0x02);
        }
        return result;
    }

    private static byte[] ReedSolomonRemainder(IEnumerable<byte> data, byte[] divisor)
    {
        var result = new byte[divisor.Length];
        foreach (byte b in data)
        {
            int factor = b ^ result[0];
            Array.Copy(result, 1, result, 0, result.Length - 1);
            result[^1] = 0;
            for (int i = 0; i < result.Length; i++) result[i] ^= Multiply(divisor[i], factor);
        }
        return result;
    }

    private static byte Multiply(int x, int y)
    {
        int z = 0;
        for (int i = 7; i >= 0; i--)
        {
            z = (z << 1) ^ ((z >> 7) * 0x11D);
            z ^= ((y >> i) & 1) * x;
        }
        return (byte)z;
    }

    // ── Data placement and masking ───────────────────────────────────────────────────

    private void DrawCodewords(byte[] data)
    {
        int i = 0;
        for (int right = Size - 1; right >= 1; right -= 2)
        {
            if (right == 6) right = 5;
            for (int vert = 0; vert < Size; vert++)
                for (int j = 0; j < 2; j++)
                {
                    int x = right - j;
                    bool upward = ((right + 1) & 2) == 0;
                    int y = upward ? Size - 1 - vert : vert;
                    if (!_isFunction[y, x] && i < data.Length * 8)
                    {
                        _modules[y, x] = Bit(data[i >> 3], 7 - (i & 7));
                        i++;
                    }
                }
        }
    }

    private void ApplyMask(int mask)
    {
        for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                bool invert = mask switch
                {
                    0 => (x + y) % 2 == 0,
                    1 => y % 2 == 0,
                    2 => x % 3 == 0,
                    3 => (x + y) % 3 == 0,
                    4 => (x / 3 + y / 2) % 2 == 0,
                    5 => x * y % 2 + x * y % 3 == 0,
                    6 => (x * y % 2 + x * y % 3) % 2 == 0,
                    _ => ((x + y) % 2 + x * y % 3) % 2 == 0,
                };
                if (invert && !_isFunction[y, x]) _modules[y, x] = !_modules[y, x];
            }
    }

    /// <summary>Runs of five or more, 2×2 blocks and the dark/light balance.</summary>
    private long Penalty()
    {
        long result = 0;
        for (int a = 0; a < Size; a++)
        {
            int rowRun = 1, colRun = 1;
            for (int b = 1; b < Size; b++)
            {
                if (_modules[a, b] == _modules[a, b - 1]) rowRun++;
                else { if (rowRun >= 5) result += rowRun - 2; rowRun = 1; }
                if (_modules[b, a] == _modules[b - 1, a]) colRun++;
                else { if (colRun >= 5) result += colRun - 2; colRun = 1; }
            }
            if (rowRun >= 5) result += rowRun - 2;
            if (colRun >= 5) result += colRun - 2;
        }

        int dark = 0;
        for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                if (_modules[y, x]) dark++;
                if (x + 1 < Size && y + 1 < Size)
                {
                    bool c = _modules[y, x];
                    if (c == _modules[y, x + 1] && c == _modules[y + 1, x] && c == _modules[y + 1, x + 1]) result += 3;
                }
            }
        int total = Size * Size;
        int k = (Math.Abs(dark * 20 - total * 10) + total - 1) / total - 1;
        result += Math.Max(0, k) * 10;
        return result;
    }
}
