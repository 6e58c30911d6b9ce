using Microsoft.AspNetCore.Authorization;

namespace BranoRel.Application.Common.Models;

/// <summary>
/// Protects a handler with a named permission key (e.g. <c>"tax.gst"</c>). The policy name is
/// <c>"Permission:" + key</c>; <c>PermissionAuthorizationHandler</c> reads the JWT's
/// <c>permissions</c> claim to decide.
/// </summary>
[System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Method, AllowMultiple = false)]
public class HasPermissionAttribute : AuthorizeAttribute
{
    /// <summary>
    /// The authorization handler must use this same prefix to recognise these policies.
    /// </summary>
    public const string PolicyPrefix = "Permission:";

    public HasPermissionAttribute(string permissionKey)
        : base(PolicyPrefix + permissionKey) { }
}
