/*
 * Immutable records for sales routes: a route row with derived label and status text, the fields
 * for saving a route, a customer row linked to an optional route, and a request pairing one
 * optional route id with a list of ledger ids.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ElraTro.Desktop.App.ViewModels;

public sealed record SalesRouteRow(
    Guid Id,
    string Name,
    string? Code,
    string? Area,
    string? VisitDays,
    Guid? SalesmanId,
    string? SalesmanName,
    Guid? DefaultVehicleId,
    string? DefaultVehicleNumber,
    int SortOrder,
    string? Remarks,
    bool IsActive,
    int CustomerCount)
{
    /// <summary>
    /// Drops the code suffix when Code is null, empty or whitespace; for example, Name "North" with
    /// Code "N1" gives "North (N1)".
    /// </summary>
    public string Display => string.IsNullOrWhiteSpace(Code) ? Name : $"{Name} ({Code})";
    public string StatusText => IsActive ? "Active" : "Inactive";
}

public sealed record SaveSalesRouteBody(
    string Name,
    string? Code,
    string? Area,
    string? VisitDays,
    Guid? SalesmanId,
    Guid? DefaultVehicleId,
    int SortOrder,
    string? Remarks,
    bool IsActive);

public sealed record RouteCustomerRow(
    Guid LedgerId,
    string Name,
    string? Address,
    string? PhoneNumber,
    string? GroupName,
    Guid? RouteId,
    string? RouteName,
    bool IsActive);

/// <summary>
/// RouteId is nullable, so the record can carry no route alongside the ledger ids.
/// </summary>
public sealed record AssignRouteBody(Guid? RouteId, List<Guid> LedgerIds);
