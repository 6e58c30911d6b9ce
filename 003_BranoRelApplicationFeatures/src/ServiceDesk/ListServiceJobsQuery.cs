/*
 * Defines a company-scoped request that returns a list of service jobs.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Service;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.ServiceDesk;

/// <summary>
/// Every filter besides CompanyId defaults to null, so callers can omit it.
/// </summary>
public sealed record ListServiceJobsQuery(
    Guid CompanyId, string? View = null, string? Search = null,
    DateOnly? From = null, DateOnly? To = null) : IRequest<ServiceJobListDto>, ICompanyScopedRequest;
