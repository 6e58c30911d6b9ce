/*
 * Declares the MediatR requests for creating, updating and deleting a company; update may return
 * null, and delete carries an Owner's username and password.
 */
using BranoRel.Application.Features.Companies.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Companies.Commands;

public record CreateCompanyCommand(CreateCompanyDto Company) : IRequest<CompanyDto>;
public record UpdateCompanyCommand(Guid Id, CreateCompanyDto Company) : IRequest<CompanyDto?>;
public record DeleteCompanyCommand(Guid CompanyId, string OwnerUsername, string OwnerPassword) : IRequest<DeleteCompanyResultDto>;
