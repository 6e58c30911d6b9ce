using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.PartyPortal;

/// <summary>One row per company - the org-wide setting that decides whether over-limit online
/// orders are hard-blocked (true) or stay open for HQ approval (false).</summary>
public class PartyOrderSetting : BaseAuditableEntity, ICompanyScoped
{
  public Guid CompanyId { get; private set; }
  public bool StrictCreditLimitEnforcement { get; private set; }

  private PartyOrderSetting()
  {
  }

  public PartyOrderSetting(Guid companyId)
  {
    CompanyId = Guard.AgainstEmpty(companyId);
  }

  /// <summary>
  /// Replaces the single flag outright; the row exists from construction with the flag false.
  /// </summary>
  public void Update(bool strictCreditLimitEnforcement) => StrictCreditLimitEnforcement = strictCreditLimitEnforcement;
}
