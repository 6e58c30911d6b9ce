/*
 * Positional records holding group-level stock and outstanding report data; the outstanding record
 * nests party rows and age buckets under a header.
 */
using System.Collections.Generic;

namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>
/// The two closing lists sit beside scalar closing totals, and nothing here checks their lengths or
/// that they agree.
/// </summary>
public record GroupStockItemDto(
    string ItemName,
    string Unit,
    string StockGroupName,
    IReadOnlyList<decimal> ClosingQuantities,
    IReadOnlyList<decimal> ClosingValues,
    decimal OpeningQty,
    decimal OpeningValue,
    decimal InwardQty,
    decimal InwardValue,
    decimal OutwardQty,
    decimal OutwardValue,
    decimal ClosingQty,
    decimal ClosingValue);

/// <summary>
/// Total is stored, not computed from Amounts, so any sum rule lies with the builder.
/// </summary>
public record GroupOutstandingPartyDto(
    string PartyName,
    IReadOnlyList<decimal> Amounts,
    decimal Total);

public record GroupOutstandingDto(
    GroupReportHeaderDto Header,
    IReadOnlyList<decimal> CompanyReceivables,
    IReadOnlyList<decimal> CompanyPayables,
    decimal TotalReceivable,
    decimal TotalPayable,
    IReadOnlyList<GroupOutstandingAgeBucketDto> AgeBuckets,
    IReadOnlyList<GroupOutstandingPartyDto> Receivables,
    IReadOnlyList<GroupOutstandingPartyDto> Payables);
