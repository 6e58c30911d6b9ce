/*
 * Holds one load sheet as an immutable positional record: nullable header identifiers and names, a
 * status string, stage timestamps, an editability flag, bill, item and warning lists, and a totals
 * row.
 */
using System;
using System.Collections.Generic;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Record equality compares the List members by reference, so equal list contents in separate lists
/// make two instances unequal; SalesmanName defaults to null, so callers may omit it.
/// </summary>
public sealed record LoadSheetData(
    Guid?                       Id,
    string?                     Number,
    DateOnly                    SheetDate,
    string                      Status,
    Guid?                       RouteId,
    string?                     RouteName,
    Guid?                       VehicleId,
    string?                     VehicleNumber,
    Guid?                       DriverId,
    string?                     DriverName,
    string?                     DriverPhone,
    string?                     HelperName,
    string?                     Remarks,
    DateTimeOffset?             LoadedAtUtc,
    DateTimeOffset?             DispatchedAtUtc,
    DateTimeOffset?             DeliveredAtUtc,
    bool                        IsEditable,
    List<LoadSheetBillRow>      Bills,
    List<LoadSheetItemRow>      Items,
    LoadSheetTotalsRow          Totals,
    List<string>                Warnings,
    string?                     SalesmanName = null);
