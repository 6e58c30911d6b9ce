using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.AddOns;
using MediatR;

namespace BranoRel.Application.Features.AddOns.Targets.Commands;

/// <summary>
/// Persists the Annual Target Entry top-sheet — the monthly target data of one financial year.
/// </summary>
public record SaveAnnualTargetBatchCommand(
    Guid   CompanyId,
    int    FinancialYearStart,
    TargetGranularity Granularity,
    List<SaveMonthlyTargetCommand> MonthlyTargets) : IRequest<bool>, ICompanyScopedRequest;
