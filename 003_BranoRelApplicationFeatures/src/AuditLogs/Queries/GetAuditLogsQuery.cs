using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.AuditLogs.Dtos;
using BranoRel.Domain.Entities.Identity;
using MediatR;
using Microsoft.EntityFrameworkCore;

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

public class GetAuditLogsQueryHandler : IRequestHandler<GetAuditLogsQuery, AuditLogPageDto>
{
    private const int MaxPageSize = 500;

    private readonly IApplicationDbContext _db;
    public GetAuditLogsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<AuditLogPageDto> Handle(GetAuditLogsQuery request, CancellationToken cancellationToken)
    {
        // The controller passes paging through unchecked: page 0 reads as page 1 and the page
        // size is held to 1..500.
        var page = Math.Max(1, request.Page);
        var pageSize = Math.Clamp(request.PageSize, 1, MaxPageSize);

        var query = AuditLogFilter.Apply(_db.AuditLogs.AsNoTracking(), request.CompanyId,
            request.UserId, request.EntityName, request.FromDate, request.ToDate);
        if (!string.IsNullOrWhiteSpace(request.Action))
            query = query.Where(a => a.Action == request.Action);

        var total = await query.CountAsync(cancellationToken);
        // Newest first; the id breaks ties so pages never overlap.
        var rows = await query
            .OrderByDescending(a => a.OccurredAtUtc).ThenBy(a => a.Id)
            .Skip((page - 1) * pageSize).Take(pageSize)
            .ToListAsync(cancellationToken);

        var users = await AuditLogFilter.UserNamesAsync(_db, rows.Select(a => a.UserId), cancellationToken);
        var items = rows.Select(a => new AuditLogEntryDto(
            a.Id, a.OccurredAtUtc, a.UserId,
            a.UserId is { } u ? users.GetValueOrDefault(u) : null,
            a.EntityName, a.EntityId, a.Action, a.BeforeJson, a.AfterJson, a.IpAddress)).ToList();

        return new AuditLogPageDto(items, total, page, pageSize);
    }
}

/// <summary>The company, user, entity and date narrowing both audit views share.</summary>
internal static class AuditLogFilter
{
    /// <summary>
    /// Dates are the user's calendar days: a day runs from local midnight to the next, compared
    /// in UTC as the rows are stored.
    /// </summary>
    public static IQueryable<AuditLog> Apply(IQueryable<AuditLog> query, Guid companyId, Guid? userId,
        string? entityName, DateOnly? fromDate, DateOnly? toDate)
    {
        query = query.Where(a => a.CompanyId == companyId);
        if (userId is { } user)
            query = query.Where(a => a.UserId == user);
        if (!string.IsNullOrWhiteSpace(entityName))
            query = query.Where(a => a.EntityName == entityName);
        if (fromDate is { } from)
        {
            var start = StartOf(from);
            query = query.Where(a => a.OccurredAtUtc >= start);
        }
        if (toDate is { } to)
        {
            var end = StartOf(to.AddDays(1));
            query = query.Where(a => a.OccurredAtUtc < end);
        }
        return query;
    }

    private static DateTimeOffset StartOf(DateOnly day) =>
        new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Local)).ToUniversalTime();

    /// <summary>Full names of the users behind the rows; rows written without a user have none.</summary>
    public static async Task<Dictionary<Guid, string>> UserNamesAsync(IApplicationDbContext db,
        IEnumerable<Guid?> userIds, CancellationToken ct)
    {
        var ids = userIds.Where(u => u.HasValue).Select(u => u!.Value).Distinct().ToList();
        if (ids.Count == 0) return new();
        return await db.Users.AsNoTracking().IgnoreQueryFilters()
            .Where(u => ids.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);
    }
}
