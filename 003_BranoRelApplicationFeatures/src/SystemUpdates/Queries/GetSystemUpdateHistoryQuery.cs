/*
 * Lists the most recent system update jobs, newest start first, as DTOs built by the
 * publish-update command handler's shared mapping, so history rows take the same shape that
 * handler returns.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.SystemUpdates.Dtos;
using Microsoft.EntityFrameworkCore;
using MediatR;

namespace BranoRel.Application.Features.SystemUpdates.Queries;

public record GetSystemUpdateHistoryQuery(int Take = 20)
    : IRequest<IReadOnlyList<SystemUpdateJobDto>>;

public class GetSystemUpdateHistoryQueryHandler : IRequestHandler<GetSystemUpdateHistoryQuery, IReadOnlyList<SystemUpdateJobDto>>
{
    private readonly IApplicationDbContext _db;
    public GetSystemUpdateHistoryQueryHandler(IApplicationDbContext db) { _db = db; }

    public async Task<IReadOnlyList<SystemUpdateJobDto>> Handle(GetSystemUpdateHistoryQuery request, CancellationToken ct)
    {
        // The requested count is clamped to 1–100 before querying: a Take of 0 yields one job, and
        // 500 yields 100.
        var jobs = await _db.SystemUpdateJobs
            .OrderByDescending(j => j.StartedAtUtc)
            .Take(Math.Clamp(request.Take, 1, 100))
            .ToListAsync(ct);

        return jobs.Select(BranoRel.Application.Features.SystemUpdates.Commands.TriggerPublishUpdateCommandHandler.ToDto).ToList();
    }
}
