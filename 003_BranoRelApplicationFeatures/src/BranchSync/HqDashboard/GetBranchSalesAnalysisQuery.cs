using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>
/// Headquarter-facing multi-branch sales analysis: measure (default Sales), group-by
/// (default Item), from/to/search, plus a branch scope and a row limit (default 1000).
/// </summary>
public sealed record GetBranchSalesAnalysisQuery(
    Guid CompanyId,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null,
    string Measure = "Sales",
    string By = "Item",
    string? Search = null,
    List<Guid>? BranchIds = null,
    int Top = 1000) : IRequest<BranchSalesAnalysisDto>, ICompanyScopedRequest;
