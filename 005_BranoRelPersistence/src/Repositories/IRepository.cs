using BranoRel.Domain.Common;

namespace BranoRel.Persistence.Repositories;

/// <summary>
/// Generic access to one entity set of the application database context.
/// </summary>
public interface IRepository<TEntity> where TEntity : BaseEntity
{
    IQueryable<TEntity> Query();
    Task<TEntity?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task AddAsync(TEntity entity, CancellationToken cancellationToken = default);
    void Remove(TEntity entity);
}
