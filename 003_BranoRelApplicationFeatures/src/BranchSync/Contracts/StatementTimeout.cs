using BranoRel.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.Contracts;

/// <summary>
/// Raises the command timeout of the request's database context for a long read; a timeout
/// already longer is kept.
/// </summary>
public static class StatementTimeout
{
    public static Task SetLocalAsync(IApplicationDbContext db, int milliseconds, CancellationToken ct)
    {
        var seconds = (int)Math.Ceiling(milliseconds / 1000d);
        if ((db.Database.GetCommandTimeout() ?? 0) < seconds)
            db.Database.SetCommandTimeout(seconds);
        return Task.CompletedTask;
    }
}
