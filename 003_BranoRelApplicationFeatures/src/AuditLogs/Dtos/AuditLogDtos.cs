/*
 * Immutable records for audit log entries and for one page of them. A page carries its items
 * together with the total count, page number and page size.
 */
namespace BranoRel.Application.Features.AuditLogs.Dtos;

/// <summary>
/// The user fields and the before and after snapshots are nullable strings, so an entry can exist
/// without them.
/// </summary>
public record AuditLogEntryDto(
    Guid            Id,
    DateTimeOffset  OccurredAtUtc,
    Guid?           UserId,
    string?         UserName,
    string          EntityName,
    string          EntityId,
    string          Action,
    string?         BeforeJson,
    string?         AfterJson,
    string?         IpAddress);

public record AuditLogPageDto(
    IReadOnlyList<AuditLogEntryDto> Items,
    int                             TotalCount,
    int                             Page,
    int                             PageSize);
