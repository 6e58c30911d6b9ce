/*
 * Defines a MediatR request that asks for a TopSupplierListDto for one company.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// The date bounds and account group default to null, so a caller can build the query with only the
/// company id.
/// </summary>
public record GetTopSupplierListQuery(
    Guid                   CompanyId,
    DateOnly?              FromDate       = null,
    DateOnly?              ToDate         = null,
    Guid?                  AccountGroupId = null)
    : IRequest<TopSupplierListDto>, ICompanyScopedRequest;
