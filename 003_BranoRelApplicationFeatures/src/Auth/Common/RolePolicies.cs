namespace BranoRel.Application.Features.Auth.Common;

/// <summary>
/// Role-level boolean policies.
/// </summary>
/// <param name="AllowSaveReportViews">Feature gate.</param>
/// <param name="AllowDeleteReportViews">Feature gate.</param>
/// <param name="AllowManageWhatsAppNumbers">Feature gate.</param>
/// <param name="SetPrintVoucherBeforeSaving">Default UI behavior.</param>
/// <param name="AllowOverrideTaxDetails">Allow tax-rate override.</param>
/// <param name="ExcludeOnAccountBillAllocations">Hide on-account bills.</param>
/// <param name="AllowCompanyConnect">Multi-company switching.</param>
/// <param name="UseRemoteAuth">Bridge auth flag.</param>
public sealed record RolePolicies(
    bool AllowSaveReportViews,
    bool AllowDeleteReportViews,
    bool AllowManageWhatsAppNumbers,
    bool SetPrintVoucherBeforeSaving,
    bool AllowOverrideTaxDetails,
    bool ExcludeOnAccountBillAllocations,
    bool AllowCompanyConnect,
    bool UseRemoteAuth)
{
    /// <summary>
    /// Positional order matters: here ExcludeOnAccountBillAllocations is false, so even the
    /// unrestricted set keeps on-account bill allocations visible, while every other switch is on.
    /// </summary>
    public static readonly RolePolicies Unrestricted = new(
        true, true, true, true, true, false, true, true);

    /// <summary>
    /// Only saving and deleting report views are enabled; messaging numbers, printing, tax
    /// override, bill exclusion, company switching and remote sign-in stay off.
    /// </summary>
    public static readonly RolePolicies Defaults = new(
        true, true, false, false, false, false, false, false);
}
