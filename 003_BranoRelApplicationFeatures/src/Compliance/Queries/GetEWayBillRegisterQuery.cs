/*
 * Declares the request for a company's e-way bill register over a date window, answered with an
 * EWayBillRegisterDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Compliance.Dtos;
using BranoRel.Domain.Entities.Accounting;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Compliance.Queries;

public record GetEWayBillRegisterQuery(Guid CompanyId, DateOnly FromDate, DateOnly ToDate)
    : IRequest<EWayBillRegisterDto>, ICompanyScopedRequest;
