/*
 * Carries the company, year, month and granularity for a MediatR request that returns a monthly
 * target setup. Granularity defaults to item category.
 */
using BranoRel.Domain.Entities.AddOns;
using BranoRel.Application.Features.AddOns.Targets.Dtos;
using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.AddOns.Targets.Queries;

public record GetMonthlyTargetSetupQuery(
    Guid CompanyId,
    int Year,
    int Month,
    TargetGranularity Granularity = TargetGranularity.ItemCategory
) : IRequest<MonthlyTargetSetupDto>, ICompanyScopedRequest;
