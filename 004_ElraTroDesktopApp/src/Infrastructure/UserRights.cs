using ElraTro.Desktop.Core.Settings;

namespace ElraTro.Desktop.App.Infrastructure;

/// <summary>
/// The signed-in user's permissions, read once at login and kept where the app
/// can reach it.
///
/// Kept as plain (comma separated) text, so the check also works offline,
/// where there is no server to ask.
///
/// The owner holds every permission, and every check here says so.
/// </summary>
public static class UserRights
{
    /// <summary>Read once at login; checked before building menus and guarding operations.</summary>
    public const string PermissionsKey = "CurrentUserPermissions";

    /// <summary>What the user may enter — saved alongside, not inside, the flat list.</summary>
    public const string VoucherCategoriesKey = "CurrentUserVoucherCategories";

    /// <summary>
    /// Saves what the user may enter. When there is nothing to save, the saved
    /// list is removed.
    /// </summary>
    public static void SaveVoucherCategories(ISettingsStore settings, IEnumerable<string> categories)
    {
        // When ToSaved returns null, the key is removed rather than set to empty. MayEnter treats
        // a missing list and an empty list differently.
        string? text = ElraTro.Desktop.Core.Security.VoucherAccess.ToSaved(categories);
        if (text is null)
            settings.Remove(VoucherCategoriesKey);
        else
            settings.Set(VoucherCategoriesKey, text);
    }

    /// <summary>
    /// Whether the signed-in user may enter a voucher of this category.
    ///
    /// No saved list is passed on as null, so the user who never had one saved
    /// is judged by the rules for that case.
    ///
    /// This is about ENTRY only.
    /// </summary>
    public static bool MayEnter(ISettingsStore settings, string category)
    {
        // The owner flag is checked before anything else, so an owner skips both the Create right
        // and the category list.
        if (settings.Get<bool?>("CurrentUserIsOwner") == true)
            return true;
        // Checked first: without the right to create vouchers, no category may be entered.
        if (!Has(settings, "Vouchers.Create"))
            return false;

        // A missing key is passed as null, and a key that is present but blank as an empty string.
        // These are two distinct cases for VoucherAccess.MayEnter.
        string? saved = settings.Has(VoucherCategoriesKey)
            ? settings.Get<string>(VoucherCategoriesKey) ?? string.Empty
            : null;
        return ElraTro.Desktop.Core.Security.VoucherAccess.MayEnter(saved, category);
    }

    /// <summary>Records the signed-in user's permissions for this machine.</summary>
    public static void Save(ISettingsStore settings, IEnumerable<string> permissions)
    {
        // Blank entries and exact duplicates are dropped. Names that differ only in case are both
        // kept, and a name containing a comma would be split when read back.
        settings.Set(PermissionsKey, string.Join(
            ",",
            (permissions ?? Array.Empty<string>()).Where(p => !string.IsNullOrWhiteSpace(p)).Distinct()));
    }

    /// <summary>Forgets the session, so nothing from the last user carries over.</summary>
    public static void Clear(ISettingsStore settings)
    {
        // Set to empty rather than removed. An empty list denies every permission to a non-owner,
        // while a missing key would grant all of them.
        settings.Set(PermissionsKey, string.Empty);
        settings.Remove(VoucherCategoriesKey);
    }

    /// <summary>
    /// Whether the signed-in user holds the permission. The owner holds every one,
    /// and a company with no saved list at all is not locked out of its own data.
    /// </summary>
    public static bool Has(ISettingsStore settings, string permission)
    {
        if (settings.Get<bool?>("CurrentUserIsOwner") == true)
            return true;
        // No saved list at all means every permission is granted.
        if (!settings.Has(PermissionsKey))
            return true;

        string raw = settings.Get<string>(PermissionsKey) ?? string.Empty;
        // Matching ignores case but not spaces, so an entry saved with a leading space never
        // matches.
        return raw.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Contains(permission, StringComparer.OrdinalIgnoreCase);
    }
}
