using System;
using System.Collections.Generic;

namespace ElraTro.Desktop.Core.Layout;

/// <summary>
/// Shares a row's width between its fields, and says where one row ends and the next begins,
/// as one rule for every row in the app.
///
/// A row takes fields while their minimums, plus the gap that keeps them apart, fit the
/// width; the next field begins a row of its own. What is left over is lent in proportion
/// to each field's share.
/// </summary>
public static class FieldFlow
{
    /// <summary>The breathing room between a row's fields.</summary>
    public const double Gap = 10.0;

    /// <summary>
    /// The rows a row of fields makes: the first field each one holds, and how wide each of
    /// its fields should measure.
    /// </summary>
    public static IReadOnlyList<(int Start, double[] Widths)> Layout(
        double width,
        IReadOnlyList<int> shares,
        IReadOnlyList<double> mins)
    {
        if (shares.Count != mins.Count)
            throw new ArgumentException("Every field needs a share and a minimum width.");

        // A negative width is treated as zero, and each field then sits in a row of its own.
        width = Math.Max(0, width);
        var rows = new List<(int Start, double[] Widths)>();
        var i = 0;
        while (i < shares.Count)
        {
            var start = i;
            // The first field always joins the row, even when its minimum alone exceeds the width.
            var need = mins[i];
            i++;
            // A row keeps taking fields while their minimums and the gaps between them fit.
            while (i < shares.Count && need + Gap + mins[i] <= width)
            {
                need += Gap + mins[i];
                i++;
            }
            var count = i - start;
            // The width left after the gaps. In the example, 300 - 10 = 290.
            var inner = Math.Max(0, width - Gap * (count - 1));

            var minSum = 0.0;
            var shareTotal = 0;
            for (var k = start; k < i; k++)
            {
                minSum += mins[k];
                // A share below one counts as one, so every field gets part of what is left.
                shareTotal += Math.Max(1, shares[k]);
            }
            // What the row has beyond its minimums, lent out by share.
            var extra = Math.Max(0, inner - minSum);
            var row = new double[count];
            for (var j = 0; j < count; j++)
                row[j] = count == 1 && minSum >= inner ? inner : mins[start + j] + extra * Math.Max(1, shares[start + j]) / shareTotal;
            rows.Add((start, row));
        }
        return rows;
    }
}
