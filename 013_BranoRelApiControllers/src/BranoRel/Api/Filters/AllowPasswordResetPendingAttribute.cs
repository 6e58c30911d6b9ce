namespace BranoRel.Api.Filters;

/// <summary>
/// Lets an action through <see cref="RequirePasswordAlreadySetFilter"/> while the caller still has to set
/// a new password (the change-password action itself).
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public sealed class AllowPasswordResetPendingAttribute : Attribute
{
}
