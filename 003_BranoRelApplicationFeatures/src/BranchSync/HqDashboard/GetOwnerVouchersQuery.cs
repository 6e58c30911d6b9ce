using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>One voucher row returned by <see cref="GetOwnerVouchersQuery"/>.</summary>
public sealed record OwnerVoucherRowDto(
    Guid VoucherId,
    DateOnly VoucherDate,
    string VoucherNumber,
    string VoucherType,
    string Category,
    string PartyName,
    decimal ExTax,
    decimal Tax,
    decimal InclTax,
    decimal Cogs,
    decimal GrossProfit
);

/// <summary>
/// Result of an owner voucher drill-down: the returned rows, the column totals,
/// the total row count and whether the rows were truncated.
/// </summary>
public sealed record OwnerVouchersDto(
    string Measure,
    Guid? BranchId,
    string? BranchName,
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyList<OwnerVoucherRowDto> Rows,
    decimal ExTax,
    decimal Tax,
    decimal InclTax,
    decimal Cogs,
    decimal GrossProfit,
    int TotalRows,
    bool Truncated
);

/// <summary>
/// Owner drill-down: the individual vouchers behind one KPI measure, for a date
/// range and optionally a single branch, capped at <see cref="Top"/> rows.
/// </summary>
public sealed record GetOwnerVouchersQuery(
    Guid CompanyId,
    string Measure,
    DateOnly FromDate,
    DateOnly ToDate,
    Guid? BranchId = null,
    int Top = 2000
) : IRequest<OwnerVouchersDto>, ICompanyScopedRequest;
