using BranoRel.Domain.Common;
using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Persistence.Repositories;

/// <summary>
/// Works on the scoped <see cref="ApplicationDbContext"/>; nothing is written until the unit of
/// work (or the context) saves.
/// </summary>
public class Repository<TEntity>(ApplicationDbContext context) : IRepository<TEntity> where TEntity : BaseEntity
{
    private readonly DbSet<TEntity> _set = context.Set<TEntity>();

    public IQueryable<TEntity> Query() => _set;

    public Task<TEntity?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
        => _set.FirstOrDefaultAsync(e => e.Id == id, cancellationToken);

    public async Task AddAsync(TEntity entity, CancellationToken cancellationToken = default)
        => await _set.AddAsync(entity, cancellationToken);

    public void Remove(TEntity entity) => _set.Remove(entity);
}
