/*
 * Carries the finished sales tax register: the requested period and optional rate filter, bill and
 * day rows, per-rate total cells, grand totals and bill count.
 */
namespace BranoRel.Application.Features.Reports.SalesTaxRegister;

public record SalesTaxRegisterDto(
    DateOnly FromDate,
    DateOnly ToDate,
    decimal? RateFilter,
    IReadOnlyList<decimal> Rates,
    bool HasIgst,
    bool HasSeveralSeries,
    IReadOnlyList<SalesTaxRegisterBillDto> Bills,
    IReadOnlyList<SalesTaxRegisterDayDto> Days,
    IReadOnlyList<SalesTaxRateCellDto> TotalCells,
    decimal TotalTaxable,
    decimal TotalTax,
    decimal TotalBillAmount,
    int BillCount);
