using System.Text.Json;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Common;
using BranoRel.Domain.Entities.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace BranoRel.Persistence.Interceptors;

/// <summary>
/// Stamps the audit fields of <see cref="BaseAuditableEntity"/> rows before every save: who and when
/// on create and on edit. Removing a live auditable row soft-deletes it (IsDeleted, who and when), so
/// it lands in the Recycle Bin; removing a row that is already soft-deleted deletes it for good.
/// Each such change is written to the audit trail (<see cref="AuditLog"/>) in the same save: Created,
/// Updated or Deleted, with the changed columns before and after as JSON, who and from where.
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
        var trail = new List<AuditLog>();
        foreach (var entry in context.ChangeTracker.Entries<BaseAuditableEntity>())
        {
            if (Trail(entry, userId) is { } log) trail.Add(log);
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
        context.AddRange(trail);
    }

    /// <summary>The audit row of one change, read before the audit fields are stamped; null for an unchanged row.</summary>
    private AuditLog? Trail(EntityEntry<BaseAuditableEntity> entry, Guid? userId)
    {
        var properties = entry.Properties.Where(p => !p.Metadata.IsPrimaryKey()).ToList();
        string? before = null, after = null;
        string action;
        switch (entry.State)
        {
            case EntityState.Added:
                action = "Created";
                after = Image(properties, p => p.CurrentValue);
                break;
            case EntityState.Modified when entry.Entity.IsDeleted && !Equals(entry.Property(nameof(BaseAuditableEntity.IsDeleted)).OriginalValue, true):
            case EntityState.Deleted:
                action = "Deleted";
                before = Image(properties, p => p.OriginalValue);
                break;
            case EntityState.Modified:
                var changed = properties.Where(p => p.IsModified && !Equals(p.OriginalValue, p.CurrentValue)).ToList();
                if (changed.Count == 0) return null;
                action = "Updated";
                before = Image(changed, p => p.OriginalValue);
                after = Image(changed, p => p.CurrentValue);
                break;
            default:
                return null;
        }
        var companyId = entry.Entity is BranoRel.Domain.Entities.Accounting.Company
            ? entry.Entity.Id
            : entry.Metadata.FindProperty("CompanyId") is not null ? entry.Property("CompanyId").CurrentValue as Guid? : null;
        return new AuditLog(userId, companyId, entry.Metadata.ClrType.Name, entry.Entity.Id.ToString(), action, before, after,
            currentUser.IpAddress);
    }

    private static string Image(IEnumerable<PropertyEntry> properties, Func<PropertyEntry, object?> value) =>
        JsonSerializer.Serialize(properties.ToDictionary(p => p.Metadata.Name, value));
}
