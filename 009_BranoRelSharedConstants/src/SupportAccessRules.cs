namespace BranoRel.Shared.Constants;

/// <summary>Support-access windows are a whole number of hours, between one hour and a day.</summary>
public static class SupportAccessRules
{
    /// <summary>
    /// A window is inclusive of both bounds, so 1 to 24 whole hours.
    /// </summary>
    public const int MinHours = 1;
    public const int MaxHours = 24;

    /// <summary>The normalized e-mail of the support account.</summary>
    public const string NormalizedSupportEmail = "CONNECT@BRANOREL.LOCAL";

    /// <summary>What is shown when support access is asked of an installation whose window has closed.</summary>
    public const string ClosedMessage = "ElraTro support access is closed on this installation. The owner signs in with their own user name and opens it for a few hours from Support access (desktop: Administration > Support access; web / HQ: Help > Support access) and reads out the one-time password.";
}
