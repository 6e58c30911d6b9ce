using BranoRel.Application.Common.Interfaces;

using MediatR;

namespace BranoRel.Application.Features.AuditLogs.Queries;

/// <summary>
/// One changed value on one field of an audited record.
/// </summary>
public sealed record AuditChangeDto(
    Guid           LogId,
    DateTimeOffset OccurredAtUtc,
    Guid?          UserId,
    string?        UserName,
    string         EntityName,
    string         EntityId,
    string?        RecordName,
    string         Action,
    string         Field,
    string?        Before,
    string?        After,
    decimal?       Difference,
    decimal?       ChangePercent,
    bool           IsMajor);

/// <summary>
/// Filters for one company's field changes; the dates are optional, and major changes are judged
/// against MajorPercent, which defaults to 10.
/// </summary>
public record GetAuditChangesQuery(
    Guid          CompanyId,
    DateOnly?     FromDate,
    DateOnly?     ToDate,
    string?       EntityName      = null,
    Guid?         UserId          = null,
    bool          OnlyMajor       = false,
    decimal       MajorPercent    = 10m,
    bool          IncludeCreated  = false,
    int           MaxLogs         = 2000)
    : IRequest<AuditChangesDto>, ICompanyScopedRequest;

/// <summary>
/// Truncated marks that more matching logs existed than MaxLogs allowed; TotalCount and MajorCount
/// sit beside the listed items.
/// </summary>
public sealed record AuditChangesDto(
    IReadOnlyList<AuditChangeDto> Items,
    int TotalCount,
    int MajorCount,
    bool Truncated);
