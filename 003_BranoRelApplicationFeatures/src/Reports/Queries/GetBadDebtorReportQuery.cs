using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Get bad debtor report (vade tarihi bitmi≈ü alacaklar)
/// </summary>
public record GetBadDebtorReportQuery(
    Guid CompanyId,
    DateOnly? AsOfDate = null,
    int? DaysThreshold = null,
    Guid? AccountGroupId = null,
    decimal? MinAmount = null
) : IRequest<BadDebtorReportDto>, ICompanyScopedRequest;
