using System.Globalization;

namespace ElraTro.Desktop.Core.Reports;

/// <summary>
/// Display formats used across the reports - kept in one place so a "1,23,456.00" total reads the
/// same on the profit & loss as it does on a sales row beside it.
/// </summary>
public static class Fmt
{
    /// <summary>Lakh/crore (Indian) grouping.</summary>
    public static readonly CultureInfo India = CultureInfo.GetCultureInfo("en-IN");

    /// <summary>Blank for a zero amount - a 0.00 everywhere buries the row that actually matters.</summary>
    public static string Amt(decimal v) => v == 0m ? "" : v.ToString("N2", India);

    /// <summary>Always shown - for when the zero itself is the finding (a blank period, an unpaid order).</summary>
    public static string AmtZero(decimal v) => v.ToString("N2", India);

    /// <summary>
    /// Two to four decimals are shown. For example, 12.5 gives "12.50" and 1.23456 gives "1.2346".
    /// </summary>
    public static string Rate(decimal v) => v == 0m ? "" : v.ToString("#,##0.00##", India);

    /// <summary>
    /// Up to three decimals with no trailing zeros, so 2.500 gives "2.5". Zero is blank.
    /// </summary>
    public static string Qty(decimal v) => v == 0m ? "" : v.ToString("#,##0.###", India);

    /// <summary>
    /// TrimEnd drops the trailing space when unit is empty.
    /// </summary>
    public static string Qty(decimal v, string unit) => v == 0m ? "" : $"{v.ToString("#,##0.###", India)} {unit}".TrimEnd();

    /// <summary>
    /// Unlike the amount formats, a zero percentage is shown as "0.00%" and is not grouped.
    /// </summary>
    public static string Pct(decimal v) => $"{v.ToString("0.00", India)}%";

    public static string Pct(decimal? v) => v is null ? "—" : Pct(v.Value);

    public static string Cnt(decimal v) => v.ToString("N0", India);

    /// <summary>
    /// Invariant culture keeps the month abbreviation the same whatever the machine's culture.
    /// </summary>
    public static string Date(DateOnly? d) => d?.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture) ?? "";

    /// <summary>"2.00 : 1" - the ratio to two decimals against one.</summary>
    public static string Ratio(decimal? v) => v is null ? "—" : $"{v.Value.ToString("0.00", India)} : 1";

    /// <summary>Balance display: hide a zero balance and show the side ("1,234.50 Dr").</summary>
    public static string Bal(decimal amount, string side) =>
        amount == 0m ? "" : $"{Math.Abs(amount).ToString("N2", India)} {side}";

    /// <summary>
    /// The zero test uses the value rounded to paise. A residue such as -0.004 then shows blank
    /// rather than "0.00 Cr". A positive value is a debit.
    /// </summary>
    public static string Bal(decimal signedDebit) =>
        Math.Round(signedDebit, 2, MidpointRounding.AwayFromZero) == 0m ? ""
        : $"{Math.Abs(signedDebit).ToString("N2", India)} {(signedDebit > 0 ? "Dr" : "Cr")}";

    /// <summary>
    /// The net is debit minus credit, so 100 debit and 250 credit shows "150.00 Cr".
    /// </summary>
    public static string Bal(decimal debit, decimal credit) => Bal(debit - credit);

    /// <summary>
    /// Both ends give a range, only the end gives "As on", and a start without an end gives "".
    /// </summary>
    public static string Period(DateOnly? from, DateOnly? to) =>
        from is null || to is null ? to is null ? "" : $"As on {Date(to)}"
        : $"{Date(from)} to {Date(to)}";
}
