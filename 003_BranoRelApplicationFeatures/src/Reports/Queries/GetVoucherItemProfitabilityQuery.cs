/*
 * Defines a MediatR request that asks for a VoucherItemProfitabilityDto for one voucher,
 * identified by VoucherId within the company given by CompanyId.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// As a record, two queries with the same CompanyId and VoucherId are equal.
/// </summary>
public record GetVoucherItemProfitabilityQuery(Guid CompanyId, Guid VoucherId)
    : IRequest<VoucherItemProfitabilityDto>, ICompanyScopedRequest;
