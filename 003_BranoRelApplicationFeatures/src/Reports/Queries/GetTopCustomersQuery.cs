/*
 * Defines a MediatR request for one company's top customers, answered with a TopCustomersDto.
 */
using System;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Callers who omit arguments get no date bounds, a limit of 10 and month scope.
/// </summary>
public record GetTopCustomersQuery(
    Guid CompanyId,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null,
    int Limit = 10,
    TopCustomersScope Scope = TopCustomersScope.Month) : IRequest<TopCustomersDto>, ICompanyScopedRequest;
