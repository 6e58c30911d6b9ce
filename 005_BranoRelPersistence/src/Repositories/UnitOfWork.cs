using BranoRel.Application.Common.Interfaces;
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Persistence.Repositories;

/// <summary>
/// Saves through the scoped <see cref="ApplicationDbContext"/>, the same instance the repositories
/// and <see cref="IApplicationDbContext"/> use.
/// </summary>
public class UnitOfWork(ApplicationDbContext context) : IUnitOfWork
{
    public Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        => context.SaveChangesAsync(cancellationToken);

    public async Task ExecuteInTransactionAsync(Func<Task> action, CancellationToken cancellationToken = default)
    {
        // Run through the execution strategy, so a retrying provider replays the whole unit.
        var strategy = context.Database.CreateExecutionStrategy();
        await strategy.ExecuteAsync(async () =>
        {
            await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
            await action();
            await transaction.CommitAsync(cancellationToken);
        });
    }
}
