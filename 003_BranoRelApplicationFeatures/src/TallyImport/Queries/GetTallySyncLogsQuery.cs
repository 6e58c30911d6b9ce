/*
 * Returns a company's most recent Tally sync log entries, newest first, as read-only DTOs. The
 * handler filters logs by company, orders them by start time descending, caps the row count and
 * maps each row into a TallySyncLogDto inside the query, with no change tracking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;

namespace BranoRel.Application.Features.TallyImport.Queries;

/// <summary>
/// CQRS Request to query database audit logs of past Tally data synchronizations.
/// </summary>
public record GetTallySyncLogsQuery(Guid CompanyId, int Limit = 50) : IRequest<IReadOnlyList<TallySyncLogDto>>, ICompanyScopedRequest;

public class GetTallySyncLogsQueryHandler : IRequestHandler<GetTallySyncLogsQuery, IReadOnlyList<TallySyncLogDto>>
{
    private readonly IApplicationDbContext _db;

    public GetTallySyncLogsQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<TallySyncLogDto>> Handle(GetTallySyncLogsQuery request, CancellationToken cancellationToken)
    {
        // The limit is clamped to the range 1 to 100. A value of 0 or below returns one row, 500
        // returns 100, and the default of 50 passes through unchanged.
        return await _db.TallySyncLogs
            .AsNoTracking()
            .Where(l => l.CompanyId == request.CompanyId)
            .OrderByDescending(l => l.StartTime)
            .Take(Math.Clamp(request.Limit, 1, 100))
            .Select(l => new TallySyncLogDto(
                l.Id,
                l.CompanyId,
                l.TriggerType,
                l.SyncType,
                l.StartTime,
                l.EndTime,
                l.Status,
                l.MastersCreated,
                l.MastersSkipped,
                l.VouchersCreated,
                l.VouchersSkipped,
                l.ErrorMessage,
                l.DetailsJson))
            .ToListAsync(cancellationToken);
    }
}
