/*
 * Defines a company-scoped MediatR request and the immutable records it returns: a setup result
 * with category name lists and a list of month summaries, each carrying expected cost totals and
 * item details.
 */
using BranoRel.Domain.Entities.AddOns;
using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.AddOns.Targets.Dtos;

namespace BranoRel.Application.Features.AddOns.Targets.Queries;

/// <summary>
/// Granularity defaults to Monthly, so a request given only CompanyId and FinancialYearStart asks
/// for monthly targets.
/// </summary>
public record GetAnnualTargetSetupQuery(
    Guid CompanyId,
    int FinancialYearStart,
    TargetGranularity Granularity = TargetGranularity.Monthly) : IRequest<AnnualTargetSetupDto>, ICompanyScopedRequest;

public record AnnualTargetSetupDto(
    Guid CompanyId,
    int FinancialYearStart,
    TargetGranularity Granularity,
    List<string> DistinctCategories,
    List<string> AllMasterCategories,
    List<AnnualTargetMonthSummaryDto> Months,
    List<string>? DistinctOverheadHeads = null);

/// <summary>
/// CustomOverheadsJson and CustomOverheads default to null, so consumers must handle either being
/// absent.
/// </summary>
public record AnnualTargetMonthSummaryDto(
    int Year,
    int Month,
    string MonthLabel,
    decimal ExpectedLabourCost,
    decimal ExpectedElectricityCost,
    decimal ExpectedOtherExpenses,
    decimal ExpectedGroupExpenses,
    List<BranoRel.Application.Features.AddOns.Targets.Dtos.MonthlyTargetItemDetailDto> Items,
    string? CustomOverheadsJson = null,
    Dictionary<string, decimal>? CustomOverheads = null);
