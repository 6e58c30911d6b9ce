using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Companies.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Companies.Commands;

/// <summary>
/// Requests a complete backup for a company right now, independent of the scheduled backup.
/// </summary>
public record CreateInstantBackupCommand(Guid CompanyId) : IRequest<ScheduledBackupFileDto>, ICompanyScopedRequest;
