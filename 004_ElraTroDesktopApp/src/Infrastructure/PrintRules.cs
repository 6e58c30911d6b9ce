namespace ElraTro.Desktop.App.Infrastructure;

using ElraTro.Desktop.Core.Settings;

/// <summary>
/// The "Set / alter rules for print voucher before saving" permission of the signed-in user.
/// The Owner and Administrators always may; any other user may unless the role withholds it.
/// </summary>
public static class PrintRules
{
    public const string LockedText =
        "Locked by your role. The Owner or an Administrator can allow it under " +
        "Users & Roles › your role › \"Set / alter rules for print voucher before saving\" " +
        "(sign in again after the change).";

    /// <summary>
    /// A missing setting (null) counts as allowed; only an explicit false withholds the permission
    /// from other users.
    /// </summary>
    public static bool CanChange(ISettingsStore settings) =>
        settings.Get<bool?>("CurrentUserIsOwner", null)             == true ||
        settings.Get<bool?>("CurrentUserIsAdministrator", null)     == true ||
        settings.Get<bool?>("CurrentUserCanChangePrintRules", null) != false;
}
