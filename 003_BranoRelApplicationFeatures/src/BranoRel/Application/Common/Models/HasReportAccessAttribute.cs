using Microsoft.AspNetCore.Authorization;

namespace BranoRel.Application.Common.Models;

/// <summary>
/// Protects a report endpoint that must be reachable by a group <b>Member</b> as well as a
/// company user. The policy carries the requested report key(s) so
/// <c>ReportAccessAuthorizationHandler</c> can grant an authenticated group member access to a
/// report in the group's approved report set, scoped to a company of that group.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public class HasReportAccessAttribute : AuthorizeAttribute
{
    /// <summary>
    /// A prefix separate from "Permission:" routes these policies to the report-access handler.
    /// </summary>
    public const string PolicyPrefix = "ReportAccess:";
    private const string KeyDelimiter = "|";

    /// <param name="reportKeys">one or more report keys this endpoint serves (any may match)</param>
    public HasReportAccessAttribute(params string[] reportKeys)
        : base(PolicyPrefix + string.Join(KeyDelimiter, reportKeys)) { }

    /// <summary>Splits the single policy name back into its report keys.</summary>
    public static string[] SplitPolicyKeys(string encodedKeys) =>
        encodedKeys.Split(KeyDelimiter);
}
