/*
 * Defines a MediatR request for one company that yields a RewardPointsReportDto.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
namespace BranoRel.Application.Features.Reports.Queries;
/// <summary>
/// Omitted dates default to null, which leaves that end of the range unset.
/// </summary>
public record GetRewardPointsReportQuery(Guid CompanyId, DateOnly? FromDate = null, DateOnly? ToDate = null) : MediatR.IRequest<RewardPointsReportDto>, ICompanyScopedRequest;
