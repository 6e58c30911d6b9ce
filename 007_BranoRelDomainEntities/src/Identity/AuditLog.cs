/*
 * Captures one change event: the optional user and company, the entity by name and string id, the
 * action, JSON snapshots from before and after, and the caller's IP.
 */
using BranoRel.Domain.Common;

namespace BranoRel.Domain.Entities.Identity;

/// <summary>
/// Cross-cutting trail of who changed what. <see cref="UserId"/> is nullable so
/// rows can be written without an authenticated user in scope.
/// </summary>
public class AuditLog : BaseEntity
{
    public Guid? UserId { get; private set; }
    public Guid? CompanyId { get; private set; }
    public string EntityName { get; private set; } = null!;
    public string EntityId { get; private set; } = null!;
    public string Action { get; private set; } = null!;
    public string? BeforeJson { get; private set; }
    public string? AfterJson { get; private set; }
    public string? IpAddress { get; private set; }
    /// <summary>
    /// Set from the clock when the object is created; no constructor parameter supplies it.
    /// </summary>
    public DateTimeOffset OccurredAtUtc { get; private set; } = DateTimeOffset.UtcNow;

    private AuditLog() { }

    public AuditLog(
        Guid? userId,
        Guid? companyId,
        string entityName,
        string entityId,
        string action,
        string? beforeJson,
        string? afterJson,
        string? ipAddress)
    {
        UserId = userId;
        CompanyId = companyId;
        // Unlike most entities here, these strings are stored without guards, so null or blank
        // values pass through.
        EntityName = entityName;
        EntityId = entityId;
        Action = action;
        BeforeJson = beforeJson;
        AfterJson = afterJson;
        IpAddress = ipAddress;
    }
}
