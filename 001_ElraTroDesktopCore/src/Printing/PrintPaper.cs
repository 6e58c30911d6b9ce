namespace ElraTro.Desktop.Core.Printing;

/// <summary>
/// How a profile's layout relates to the paper it is printed on: a thermal layout
/// is written for one roll width, every other layout is not bound to one.
/// </summary>
public static class PrintPaper
{
    /// <summary>
    /// The roll width (mm) a thermal layout is composed for; <c>null</c> for every
    /// other layout.
    /// </summary>
    public static int? RollMm(PrintProfile p) => p.Layout switch
    {
        PrintLayout.Thermal80 => 80,
        PrintLayout.Thermal58 => 58,
        _ => null,
    };

    /// <summary>
    /// Whether a dump at <paramref name="layoutWidthMm"/> (mm; zero or less = unknown)
    /// fits the roll a layout was composed for — with a 4mm tolerance, so a record
    /// slightly wider than the nominal roll still prints.
    /// </summary>
    public static bool Fits(PrintProfile p, decimal layoutWidthMm)
    {
        var roll = RollMm(p);
        // A roll of 80 accepts widths up to 84mm; an unknown width always passes.
        return roll is null || layoutWidthMm <= 0 || layoutWidthMm <= roll.Value + 4;
    }
}
