namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// One row in the all-routes table — a per-route rollup of customer counts,
/// orders, invoices, receivables and load sheets.
/// </summary>
public sealed record RouteSummaryRow(
    Guid? RouteId,
    string? RouteName,
    string? SalesmanName,
    int Customers,          // total customers on the route
    int ActiveCustomers,    // subset flagged active
    int Orders,
    decimal OrderValue,
    int Invoices,
    decimal SalesValue,
    decimal Receivable,
    int LoadSheets)
{
    /// <summary>
    /// Shows active over total, e.g. 7 active of 10 customers gives "7/10"; the two counts are not
    /// checked against each other here.
    /// </summary>
    public string CustomersText => $"{ActiveCustomers}/{Customers}";
}

/// <summary>
/// One row in the bulk-assign picker.
/// </summary>
public sealed record RouteOption(Guid? Id, string? Name)
{
    public override string ToString() => Name!;
    /// <summary>
    /// Sentinel with a null Id for clearing the route; records compare by value, so any
    /// RouteOption(null, "(no route)") equals it.
    /// </summary>
    public static readonly RouteOption None = new(null, "(no route)");
}

/// <summary>
/// Counts from one bulk assignment, records updated versus skipped.
/// </summary>
public sealed record AssignRouteResult(int Updated, int Skipped);

/// <summary>
/// Generic dropdown row reused for salesmen, routes, and other references.
/// The Extra column carries a secondary hint so the combo box can show more
/// than the name without a separate view-model per list.
/// <see cref="None"/> is the sentinel for "leave this field unset".
/// </summary>
public sealed record PickOption(Guid? Id, string Name, string? Extra = null)
{
    /// <summary>
    /// The combo box displays this text, so Extra never appears through ToString.
    /// </summary>
    public override string ToString() => Name;
    public static readonly PickOption None = new(null, "(none)", null);
}
