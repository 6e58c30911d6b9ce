/*
 * Adds creation, last-modification and soft-delete stamps to BaseEntity; all setters are public,
 * so whatever fills them lies outside this class.
 */
namespace BranoRel.Domain.Common;

public abstract class BaseAuditableEntity : BaseEntity
{
    public DateTimeOffset CreatedAtUtc { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public DateTimeOffset? LastModifiedAtUtc { get; set; }
    public Guid? LastModifiedByUserId { get; set; }
    public bool IsDeleted { get; set; }
    public DateTimeOffset? DeletedAtUtc { get; set; }
    public Guid? DeletedByUserId { get; set; }
}
