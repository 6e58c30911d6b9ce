namespace BranoRel.Application.Common.Interfaces;

/// <summary>
/// Names the permission key a request needs and, optionally, the request property that holds the
/// company the permission is checked for.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public sealed class RequirePermissionAttribute : Attribute
{
    public RequirePermissionAttribute(string permissionKey) => PermissionKey = permissionKey;

    public string PermissionKey { get; }

    public string? ResolveCompanyFromProperty { get; init; }
}
