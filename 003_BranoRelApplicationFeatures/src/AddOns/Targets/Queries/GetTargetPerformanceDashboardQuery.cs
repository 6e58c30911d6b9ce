using BranoRel.Application.Common.Exceptions;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.AddOns.Targets.Dtos;
using BranoRel.Domain.Enums;
using MediatR;

namespace BranoRel.Application.Features.AddOns.Targets.Queries;

/// <summary>
/// Gets target performance dashboard.
/// </summary>
public record GetTargetPerformanceDashboardQuery(
    Guid CompanyId,
    DateOnly? AsOnDate = null,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null,
    Guid? StockGroupId = null,
    Guid? ElectricityLedgerId = null) : IRequest<TargetPerformanceDashboardDto>, ICompanyScopedRequest;
