using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// GST input/output tax summary split by tax rate, for a date range.
/// </summary>
public record GstSummaryDto(
    DateOnly FromDate, DateOnly ToDate,
    // Output (Sales) tax
    IReadOnlyList<GstRateSummaryLineDto> OutputTax,
    decimal TotalOutputTaxable, decimal TotalOutputTax,
    // Input (Purchase) tax
    IReadOnlyList<GstRateSummaryLineDto> InputTax,
    decimal TotalInputTaxable, decimal TotalInputTax,
    // Net payable = Output - Input credit
    decimal NetTaxPayable);

/// <summary>
/// One row of OutputTax or InputTax for a single GST rate, holding that rate's taxable value and
/// tax split into CGST, SGST and IGST, with their total.
/// </summary>
public record GstRateSummaryLineDto(
    decimal GstRatePercent,
    decimal TaxableValue, decimal CgstAmount, decimal SgstAmount, decimal IgstAmount, decimal TotalTaxAmount);
