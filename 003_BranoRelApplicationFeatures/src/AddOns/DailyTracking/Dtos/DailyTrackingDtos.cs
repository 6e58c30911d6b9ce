/*
 * Defines the immutable data records for daily stock and daily production tracking. Each stock row
 * is one SaveDailyStockItemInput, with optional AvgRate and Notes defaulting to null, and a whole
 * day's rows are bundled into SaveDailyStockBulkCommand. That command is a MediatR request
 * answered with a DailyStockSheetDto and carries its CompanyId as an ICompanyScopedRequest.
 */
using BranoRel.Application.Common.Interfaces;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.AddOns.DailyTracking.Dtos;

// ── Input: one row when saving daily stock ────────────────────────────────
public record SaveDailyStockItemInput(
    Guid  StockItemId,
    decimal StockQuantity,
    decimal OrderedQuantity,
    decimal? AvgRate = null,
    string? Notes    = null
);

// ── Command: save a complete day's stock ──────────────────────────────────
public record SaveDailyStockBulkCommand(
    Guid                        CompanyId,
    DateOnly                    Date,
    List<SaveDailyStockItemInput> Items
) : MediatR.IRequest<DailyStockSheetDto>, ICompanyScopedRequest;

// ── Result ────────────────────────────────────────────────────────────────
public record DailyProductionDateItemDto(
    Guid    StockItemId,
    string  ItemName,
    Guid?   ItemGroupId,
    string? GroupName,
    bool    IsFavourite,
    decimal QuantityProduced,
    decimal CostRate,
    decimal ProductionValue,
    string? Notes
);

/// <summary>
/// The record holds the totals as plain values next to Items and computes nothing, so whoever
/// builds it must keep TotalProducedQty and TotalProductionValue in step with the rows.
/// </summary>
public record DailyProductionDateSummaryDto(
    DateOnly                       Date,
    Guid                           CompanyId,
    Guid?                          SelectedGroupId,
    List<DailyProductionDateItemDto> Items,
    decimal                        TotalProducedQty,
    decimal                        TotalProductionValue
);

// ── Save command ──────────────────────────────────────────────────────────
public record SaveDailyProductionDateItemInput(
    Guid    StockItemId,
    decimal QuantityProduced,
    string? Notes = null
);
