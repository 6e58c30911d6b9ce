using System;
using System.Collections.Generic;

using MediatR;
using FluentValidation;
using Microsoft.EntityFrameworkCore;

using BranoRel.Domain.Entities;
using BranoRel.Application.Common;
#nullable enable

namespace BranoRel.Application.Features.LoadSheets;

// ───────────────────────────────────────────────────────────
// DTOs
// ───────────────────────────────────────────────────────────
public record LoadSheetDto(
    Guid? Id, string Number, DateOnly SheetDate, string Status,
    Guid? RouteId, string? RouteName,
    Guid? VehicleId, string? VehicleNumber,
    Guid? DriverId, string? DriverName, string? DriverPhone,
    string? HelperName, string? Remarks,
    DateTimeOffset? LoadedAtUtc, DateTimeOffset? DispatchedAtUtc, DateTimeOffset? DeliveredAtUtc,
    bool IsEditable, List<LoadSheetBillDto> Bills, List<LoadSheetItemDto> Items,
    LoadSheetTotalsDto Totals, List<string> Warnings,
    string? SalesmanName = null);
