using Microsoft.AspNetCore.Authorization;

namespace BranoRel.Application.Common.Models;

/// <summary>
/// Protects a handler that any one of several permission keys may open. The policy is a combined
/// name — <c>Permission:a|b</c> — that <c>PermissionAuthorizationHandler</c> splits and ORs together.
/// </summary>
public class HasAnyPermissionAttribute : AuthorizeAttribute
{
    /// <summary>
    /// A permission key that contains "|" would be split apart by the handler.
    /// </summary>
    public const char Separator = '|';

    public HasAnyPermissionAttribute(params string[] permissionKeys)
        : base(HasPermissionAttribute.PolicyPrefix + string.Join(Separator, permissionKeys)) { }
}
