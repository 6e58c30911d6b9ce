using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Salesmen.Dtos;
using BranoRel.Domain.Entities.Accounting;
using MediatR;

namespace BranoRel.Application.Features.Salesmen.Commands;

/// <summary>
/// Registers a salesman for a company.
/// </summary>
public record CreateSalesmanCommand(Guid CompanyId, string Name, string? Code = null, string? PhoneNumber = null, string? Email = null)
    : IRequest<SalesmanDto>, ICompanyScopedRequest;
