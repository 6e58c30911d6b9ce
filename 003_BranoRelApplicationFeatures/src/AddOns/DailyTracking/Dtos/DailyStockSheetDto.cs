/*
 * Immutable records that carry a daily stock sheet: one row record per stock item, and a sheet
 * record that groups rows into three lists with company, date and total figures.
 */
using System;
using System.Collections.Generic;
using BranoRel.Domain.Entities.AddOns;

namespace BranoRel.Application.Features.AddOns.DailyTracking.Dtos;

/// <summary>
/// Positional record, so values are fixed by constructor order; GroupName is a plain string even
/// when the nullable ItemGroupId is null.
/// </summary>
public record DailyStockRowDto(
    Guid StockItemId,
    string ItemDescription,
    Guid? ItemGroupId,
    string GroupName,
    bool IsFavourite,
    AddOnItemType ItemType,
    decimal PcsInBox,
    string PackingType,
    decimal BundleWeight,
    string Uom,
    decimal PcsInKg,
    decimal PcsInBundle,
    decimal ExpectedBoxes,
    decimal TodaysStock,
    decimal AvgRate,
    decimal MaterialStockValue,
    decimal MinOrderLevel,
    decimal ExpectedBoxStock,
    string MaterialStatus,
    decimal OrderedStatus,
    string Notes);

/// <summary>
/// SelectedGroupId is nullable, so a sheet can have no selected group; totals are stored values,
/// not computed from the lists.
/// </summary>
public record DailyStockSheetDto(
    DateOnly AsOnDate,
    Guid CompanyId,
    Guid? SelectedGroupId,
    List<DailyStockRowDto> RawMaterials,
    List<DailyStockRowDto> FinishedStock,
    List<DailyStockRowDto> OtherItems,
    decimal TotalRawMaterialStockValue,
    decimal TotalFinishedStockValue,
    decimal TotalApproxStockValue,
    decimal TotalRawMaterialQty,
    decimal TotalFinishedStockQty);
