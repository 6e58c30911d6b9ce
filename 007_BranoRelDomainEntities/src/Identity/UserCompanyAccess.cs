using BranoRel.Domain.Common;

namespace BranoRel.Domain.Entities.Identity;

/// <summary>
/// Grants one user access to one company.
/// </summary>
public class UserCompanyAccess : BaseEntity
{
    public Guid UserId { get; private set; }
    public Guid CompanyId { get; private set; }

    private UserCompanyAccess() { }   // EF Core

    internal UserCompanyAccess(Guid userId, Guid companyId)
    {
        // Id starts at the default Guid, so the store assigns it.
        Id = Guid.Empty;
        UserId = userId;
        // Neither id is checked for being empty, and duplicates are not prevented here.
        CompanyId = companyId;
    }
}
