using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace BranoRel.Persistence.Interceptors;

/// <summary>
/// Stamps the audit fields of <see cref="BaseAuditableEntity"/> rows before every save: who and when
/// on create and on edit. Removing a live auditable row soft-deletes it (IsDeleted, who and when), so
/// it lands in the Recycle Bin; removing a row that is already soft-deleted deletes it for good.
/// </summary>
public class AuditSaveChangesInterceptor(ICurrentUserService currentUser, IDateTimeProvider dateTime) : SaveChangesInterceptor
{
    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        Stamp(eventData.Context);
        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        Stamp(eventData.Context);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    private void Stamp(DbContext? context)
    {
        if (context is null) return;

        var now = dateTime.UtcNow;
        var userId = currentUser.UserId;
        foreach (var entry in context.ChangeTracker.Entries<BaseAuditableEntity>())
        {
            switch (entry.State)
            {
                case EntityState.Added:
                    if (entry.Entity.CreatedAtUtc == default) entry.Entity.CreatedAtUtc = now;
                    entry.Entity.CreatedByUserId ??= userId;
                    break;
                case EntityState.Modified:
                    entry.Entity.LastModifiedAtUtc = now;
                    entry.Entity.LastModifiedByUserId = userId;
                    break;
                case EntityState.Deleted when !entry.Entity.IsDeleted:
                    entry.State = EntityState.Modified;
                    entry.Entity.IsDeleted = true;
                    entry.Entity.DeletedAtUtc = now;
                    entry.Entity.DeletedByUserId = userId;
                    break;
            }
        }
    }
}
