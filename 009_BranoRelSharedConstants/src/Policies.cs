/*
 * Two authorization policy names kept as shared string constants.
 */
namespace BranoRel.Shared.Constants;

public static class Policies
{
    public const string RequireAdmin = "RequireAdmin";
    public const string InternalStaff = "InternalStaff";
}
