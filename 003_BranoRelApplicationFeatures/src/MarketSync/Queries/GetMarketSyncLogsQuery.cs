/*
 * Returns a company's most recent market sync log entries, newest first, as DTOs. Rows are
 * filtered by company id, ordered by StartTime descending and cut to Limit (default 50) before
 * projection.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MarketSync.Queries;

public record GetMarketSyncLogsQuery(
    Guid CompanyId,
    int Limit = 50
) : IRequest<List<MarketSyncLogDto>>, ICompanyScopedRequest;

public class GetMarketSyncLogsQueryHandler : IRequestHandler<GetMarketSyncLogsQuery, List<MarketSyncLogDto>>
{
    private readonly IApplicationDbContext _db;

    public GetMarketSyncLogsQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<List<MarketSyncLogDto>> Handle(GetMarketSyncLogsQuery request, CancellationToken cancellationToken)
    {
        // AsNoTracking suits rows that are only projected into DTOs; because Select runs inside
        // the query, full log entities are never materialized, and a Limit of zero yields an empty
        // list.
        return await _db.MarketSyncLogs
            .AsNoTracking()
            .Where(l => l.CompanyId == request.CompanyId)
            .OrderByDescending(l => l.StartTime)
            .Take(request.Limit)
            .Select(l => new MarketSyncLogDto(
                l.Id,
                l.CompanyId,
                l.TriggerType,
                l.SyncModule,
                l.Direction,
                l.StartTime,
                l.EndTime,
                l.Status,
                l.RecordsProcessed,
                l.RecordsSucceeded,
                l.RecordsFailed,
                l.ErrorMessage,
                l.DetailsJson
            ))
            .ToListAsync(cancellationToken);
    }
}
