using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.AuditLogs.Dtos;
using MediatR;

namespace BranoRel.Application.Features.AuditLogs.Queries;

/// <summary>
/// One page of a company's audit entries; each null filter is left out of the narrowing.
/// </summary>
public record GetAuditLogsQuery(
    Guid CompanyId,
    Guid? UserId,
    string? EntityName,
    string? Action,
    DateOnly? FromDate,
    DateOnly? ToDate,
    int Page,
    int PageSize) : IRequest<AuditLogPageDto>, ICompanyScopedRequest;
