namespace BranoRel.Application.Common.Interfaces;

/// <summary>
/// A licensed edition / capacity entitlement. Plain structural fields, kept
/// dependency-free so the Application layer carries no reference.
/// Semantics: <c>0</c> web users = unlimited; <c>0</c> mobile devices = app
/// not included; null = no edition code, the caller falls back to its legacy
/// numeric caps.
/// </summary>
public sealed record LicenseEdition(
    string Code,
    string Name,
    int Computers,
    int WebUsers,
    int MobileDevices)
{
    /// <summary>
    /// Build an edition from the manifest's structural fields, or <c>null</c>
    /// when no code was given.
    /// </summary>
    public static LicenseEdition? From(
        string? code, string? name, int? computers, int? webUsers, int? mobileDevices)
    {
        // A blank or whitespace code means no edition, so callers fall back to legacy caps.
        if (string.IsNullOrWhiteSpace(code))
            return null;
        // The code is trimmed and upper-cased, a blank name falls back to the trimmed code, and
        // missing or negative counts become 0; for example " pro " with no name gives code "PRO",
        // name "pro".
        return new LicenseEdition(
            code.Trim().ToUpperInvariant(),
            string.IsNullOrWhiteSpace(name) ? code.Trim() : name.Trim(),
            Math.Max(0, computers ?? 0),
            Math.Max(0, webUsers ?? 0),
            Math.Max(0, mobileDevices ??  0));
    }

    /// <summary>
    /// Effective mobile-device cap. Priority:
    /// <list type="number">
    ///   <item><term>Edition present</term><description>use Edition.MobileDevices (0 = no app / no devices).</description></item>
    ///   <item><term>Edition null, positive MaxMobileDevices</term><description>use it.</description></item>
    ///   <item><term>Otherwise</term><description>null (caller falls back to legacy/unlimited).</description></item>
    /// </list>
    /// </summary>
    public static int? MobileDeviceLimit(LicenseEdition? edition, int? maxMobileDevices)
        => edition is not null ? edition.MobileDevices : maxMobileDevices is > 0 ? maxMobileDevices : null;

    /// <summary>One-line product summary for the License screen.</summary>
    public string Summary =>
        $"Computers {Computers} · web users {(WebUsers > 0 ? WebUsers.ToString() : "no limit")} · " +
        $"mobile devices {(MobileDevices > 0 ? MobileDevices.ToString() : "app not included")}";
}
