/*
 * Defines a MediatR request, scoped to one company, whose response is a TopCustomerListDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// FromDate, ToDate and AccountGroupId default to null, so a caller may supply only CompanyId.
/// </summary>
public record GetTopCustomerListQuery(
    Guid CompanyId,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null,
    Guid? AccountGroupId = null)
    : IRequest<TopCustomerListDto>, ICompanyScopedRequest;
