using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.CostCentres.Dtos;

namespace BranoRel.Application.Features.CostCentres.Queries;

/// <summary>All cost centres of a company, ordered by name.</summary>
public record GetCostCentresQuery(Guid CompanyId) : IRequest<IReadOnlyCollection<CostCentreDto>>, ICompanyScopedRequest;
