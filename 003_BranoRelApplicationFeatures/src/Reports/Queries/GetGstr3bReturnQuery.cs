using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>GSTR-3B return for the period, optionally restricted to one GSTIN.</summary>
public record GetGstr3bReturnQuery(Guid CompanyId, DateOnly FromDate, DateOnly ToDate, string? Gstin = null)
    : IRequest<Gstr3bDto>, ICompanyScopedRequest;
