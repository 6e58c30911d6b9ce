/*
 * Wraps visit days and route customers as checkable rows for list binding, and formats quantities,
 * amounts, balances and dates for display. The picker rows only pass through fields of the wrapped
 * customer row, and only their check flags raise change notifications. Numbers are grouped using
 * the en-IN culture.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using ElraTro.Desktop.Client;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>A single visit day in the schedule filter checkbox list.</summary>
public partial class VisitDayChoice : ObservableObject
{
    public string Day { get; }

    [ObservableProperty] private bool _isChecked;

    public VisitDayChoice(string day) => Day = day;
}

/// <summary>A single row in the customer picker checkbox list.</summary>
public partial class PickCustomerRow : ObservableObject
{
    public RouteCustomerRow Row { get; }

    public string Name => Row.Name;
    public string Address => Row.Address;
    public string PhoneNumber => Row.PhoneNumber;
    /// <summary>
    /// Shows "(none)" when the customer has no route name.
    /// </summary>
    public string RouteText => Row.RouteName ?? "(none)";

    [ObservableProperty] private bool _isPicked;

    public PickCustomerRow(RouteCustomerRow row) => Row = row;
}

// ── Format helpers ──
public static class LoadSheetFormat
{
    private static readonly CultureInfo India = CultureInfo.GetCultureInfo("en-IN");

    /// <summary>
    /// Drops trailing zeros up to three decimals, so 2.500 shows as "2.5".
    /// </summary>
    public static string Qty(decimal d) => d.ToString("#,##0.###", India);
    public static string Amt(decimal d) => d.ToString("#,##0.00", India);

    /// <summary>
    /// Null gives an empty string and zero gives "0.00" with no side; otherwise the sign picks Dr
    /// or Cr before the absolute amount, so -1500 gives "Cr 1,500.00".
    /// </summary>
    public static string Balance(decimal? d) => d is null ? (string.Empty) :
        d.Value == 0 ? "0.00" : (d.Value > 0 ? "Dr" : "Cr") + " " + Amt(Math.Abs(d.Value));

    public static string Date(DateOnly d) => d.ToString("dd-MM-yyyy");
}
