/*
 * Keeps one coded, named site under a branch; Create fixes its company, branch and code, and
 * Update later changes only its name, description and active flag.
 */
using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.MultiBranch;

/// <summary>
/// A site within a branch — e.g., different warehouses or shops belonging to the same branch.
/// </summary>
public class BranchSite : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }

    public Guid BranchId { get; private set; }
    public Branch Branch { get; private set; } = null!;

    public string SiteCode { get; private set; } = null!;
    public string SiteName { get; private set; } = null!;
    public string? Description { get; private set; }
    public bool IsActive { get; private set; } = true;

    private BranchSite()
    {
    }

    /// <summary>
    /// The site code is trimmed and uppercased, so " wh1 " is stored as "WH1"; the name and
    /// description are only trimmed.
    /// </summary>
    public static BranchSite Create(Guid companyId, Guid branchId, string siteCode, string siteName, string? description = null)
    {
        Guard.AgainstNullOrWhiteSpace(siteCode, nameof(siteCode));
        Guard.AgainstNullOrWhiteSpace(siteName, nameof(siteName));

        return new BranchSite
        {
            Id = Guid.NewGuid(),
            CompanyId = companyId,
            BranchId = branchId,
            SiteCode = siteCode.Trim().ToUpperInvariant(),
            SiteName = siteName.Trim(),
            Description = description?.Trim(),
            IsActive = true,
        };
    }

    /// <summary>
    /// Passing a null description clears the stored one rather than keeping it, and isActive is
    /// always overwritten.
    /// </summary>
    public void Update(string siteName, string? description, bool isActive)
    {
        Guard.AgainstNullOrWhiteSpace(siteName, nameof(siteName));
        SiteName = siteName.Trim();
        Description = description?.Trim();
        IsActive = isActive;
    }
}
