using Microsoft.EntityFrameworkCore;
using BranoRel.Domain.Entities;

namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>One member company to run a group report against.</summary>
public sealed record GroupMemberInfo(Guid CompanyId, string Name);

/// <summary>
/// A resolvable cross-company report group.
/// </summary>
public sealed record GroupDefinition(Guid GroupId, string GroupName, IReadOnlyList<GroupMemberInfo> Members);

/// <summary>
/// Per-member outcome of a group fan-out. A member that fails is returned with
/// an Error string (Ok = false) so the group report can exclude it.
/// </summary>
public sealed record GroupMemberResult<T>(GroupMemberInfo Member, T? Data, string? Error)
{
    /// <summary>
    /// A result counts as Ok only when there is no error and data is present. A null result with no
    /// error is treated as a failure.
    /// </summary>
    public bool Ok => Error == null && Data != null;
}
