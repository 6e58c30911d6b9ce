namespace BranoRel.Application.Features.BranchSync.HqDashboard;

using BranoRel.Application.Common.Interfaces;
using MediatR;

/// <summary>
/// Pareto / ABC analysis across a dimension, measured over a date range.
/// </summary>
public sealed record GetAbcAnalysisQuery(
    Guid CompanyId,
    string Dimension,
    string Measure,
    DateOnly FromDate,
    DateOnly ToDate,
    Guid? BranchId = null,
    decimal APercent = 70m,
    decimal BPercent = 90m) : IRequest<AbcAnalysisDto>, ICompanyScopedRequest;
