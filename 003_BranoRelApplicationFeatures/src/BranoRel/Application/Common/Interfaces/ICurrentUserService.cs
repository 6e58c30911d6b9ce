/*
 * Exposes the calling user's id, email, company, permissions and accessible companies, with checks
 * for one permission key or company. The ids are nullable Guids, so callers must handle their
 * absence.
 */
namespace BranoRel.Application.Common.Interfaces;

public interface ICurrentUserService
{
    Guid? UserId { get; }
    string? Email { get; }
    Guid? CompanyId { get; }
    IReadOnlyCollection<string> Permissions { get; }
    IReadOnlyCollection<Guid> AccessibleCompanyIds { get; }
    bool HasAllCompanyAccess { get; }
    string IpAddress { get; }
    bool IsAuthenticated { get; }

    bool HasPermission(string permissionKey);
    bool HasAccessToCompany(Guid companyId);
}
