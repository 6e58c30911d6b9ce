using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Companies.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Companies.Queries;

/// <summary>Exports one company as a <see cref="CompanyBackupDto"/>.</summary>
public record ExportCompanyBackupQuery(Guid CompanyId) : IRequest<CompanyBackupDto>, ICompanyScopedRequest;
