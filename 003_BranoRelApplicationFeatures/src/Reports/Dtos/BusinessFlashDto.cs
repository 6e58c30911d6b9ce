using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// The header "Business Flash" report: one period's money in, money out and stock
/// for one company. Pure shape — no EF, no formatting, no UI. The sections from
/// Month onwards are optional and stay null when they are not supplied.
/// </summary>
public record BusinessFlashDto(
    DateOnly FromDate,
    DateOnly ToDate,
    string CompanyName,

    FlashSalesDto Sales,                       // sales + returns
    List<FlashTenderDto> Tenders,              // tender pay-in grid
    FlashCashDto Cash,                         // cash movement
    FlashMoneyMovementDto Money,               // cheques/adjustments

    FlashPurchasesDto Purchases,               // purchases + supplier returns
    List<FlashHourDto> Hourly,                 // hour-by-hour pattern
    List<FlashCashierDto> Cashiers,            // per-cashier sales

    List<FlashTopDto> TopItems,                // sales by item
    List<FlashTopDto> TopGroups,               // sales by group
    List<FlashDayDto> Days,                    // date-wise sales

    FlashComparisonDto Previous,               // vs previous period
    FlashMonthDto Month = null,
    FlashPositionDto Position = null,

    List<FlashPostDatedDto> PostDated = null,  // post-dated cheques
    FlashStockDto Stock = null,                // stock movement
    FlashMarginDto Margin = null,              // profit on sales
    List<string> Highlights = null,            // highlight texts
    List<FlashTopDto> TopCustomers = null,     // biggest buyers
    List<FlashCollectorDto> Collectors = null); // collector rows
