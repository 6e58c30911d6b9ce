/*
 * Defines the MediatR request messages for service jobs: reading, creating, updating, changing
 * status, adding a note, deleting, printing and finding service bills by number. Every request
 * carries a CompanyId and is marked ICompanyScopedRequest.
 */
using MediatR;
using BranoRel.Application.Common.Interfaces;

namespace BranoRel.Application.Features.ServiceDesk;

public sealed record GetServiceJobQuery(Guid CompanyId, Guid Id) : IRequest<ServiceJobDto>, ICompanyScopedRequest;

public sealed record CreateServiceJobCommand(Guid CompanyId, SaveServiceJobInput Input) : IRequest<ServiceJobDto>, ICompanyScopedRequest;

/// <summary>
/// Uses the same SaveServiceJobInput as creation, with Id naming the existing job.
/// </summary>
public sealed record UpdateServiceJobCommand(Guid CompanyId, Guid Id, SaveServiceJobInput Input) : IRequest<ServiceJobDto>, ICompanyScopedRequest;

public sealed record ChangeServiceJobStatusCommand(Guid CompanyId, Guid Id, ChangeServiceJobStatusInput Input) : IRequest<ServiceJobDto>, ICompanyScopedRequest;

public sealed record AddServiceJobNoteCommand(Guid CompanyId, Guid Id, string Note) : IRequest<ServiceJobDto>, ICompanyScopedRequest;

/// <summary>
/// Uses the non-generic IRequest, so no job data comes back.
/// </summary>
public sealed record DeleteServiceJobCommand(Guid CompanyId, Guid Id) : IRequest, ICompanyScopedRequest;

public sealed record FindServiceBillQuery(Guid CompanyId, string Number) : IRequest<IReadOnlyList<ServiceBillDto>>, ICompanyScopedRequest;

/// <summary>
/// Returns the printable job as a string, not a DTO.
/// </summary>
public sealed record GetServiceJobPrintQuery(Guid CompanyId, Guid Id) : IRequest<string>, ICompanyScopedRequest;
