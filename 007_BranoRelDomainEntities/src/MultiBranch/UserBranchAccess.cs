/*
 * Grants one user access to one branch of a company as a plain link row with no other state;
 * Create only copies the three IDs.
 */
using BranoRel.Domain.Common;

namespace BranoRel.Domain.Entities.MultiBranch;

public class UserBranchAccess : BaseEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public Guid UserId { get; private set; }
    public Guid BranchId { get; private set; }

    private UserBranchAccess() { }

    public static UserBranchAccess Create(Guid companyId, Guid userId, Guid branchId)
    {
        return new UserBranchAccess
        {
            CompanyId = companyId,
            UserId    = userId,
            BranchId  = branchId
        };
    }
}
