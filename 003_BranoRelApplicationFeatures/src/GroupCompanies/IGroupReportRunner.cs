using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>
/// Runs a report across a group's memberships. Report code only ever hands
/// this a per-company delegate.
/// </summary>
public interface IGroupReportRunner
{
    /// <summary>
    /// Loads the group by id.
    /// </summary>
    Task<GroupDefinition> LoadAsync(Guid groupId, CancellationToken ct);

    /// <summary>
    /// Runs the per-company delegate for each member of the group and returns
    /// one result per member, each tagged with its company.
    /// </summary>
    Task<IReadOnlyList<GroupMemberResult<T>>> RunAsync<T>(GroupDefinition group,
        Func<Guid, Task<T>> perCompany, CancellationToken ct);
}
