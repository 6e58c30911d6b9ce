/*
 * Records which user and role a branch logs in as, one record per company and branch. Both
 * creating a record and changing its role reject an empty Guid for each id.
 */
using BranoRel.Domain.Common;

namespace BranoRel.Domain.Entities.MultiBranch;

/// <summary>
/// Which user a branch logs in as and at which role, set per branch by HQ.
/// </summary>
public class BranchLogin : BaseEntity, ICompanyScoped
{
  public Guid CompanyId { get; private set; }
  public Guid BranchId { get; private set; }
  public Guid UserId { get; private set; }
  public Guid RoleId { get; private set; }

  private BranchLogin()
  {
  }

  public static BranchLogin Create(Guid companyId, Guid branchId, Guid userId, Guid roleId) =>
    new()
    {
      CompanyId = NotEmpty(companyId, nameof(companyId)),
      BranchId = NotEmpty(branchId, nameof(branchId)),
      UserId = NotEmpty(userId, nameof(userId)),
      RoleId = NotEmpty(roleId, nameof(roleId)),
    };

  /// <summary>
  /// Only the role can change after creation; the user and branch stay fixed.
  /// </summary>
  public void SetRole(Guid roleId) => RoleId = NotEmpty(roleId, nameof(roleId));

  /// <summary>
  /// Throws an ArgumentException naming the parameter, for example "roleId is required.", when the
  /// value is Guid.Empty.
  /// </summary>
  private static Guid NotEmpty(Guid value, string name) =>
    value == Guid.Empty ? throw new ArgumentException(name + " is required.", name) : value;
}
