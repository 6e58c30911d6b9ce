using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Groups;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>
/// Loads a group and its member companies, then runs one per-company report for each member in
/// order. A failure in one member is recorded against that member instead of ending the whole run.
/// </summary>
public sealed class GroupReportRunner : IGroupReportRunner
{
    private readonly IApplicationDbContext _db;
    private readonly IGroupReportScope _scope;
    private readonly ILogger<GroupReportRunner> _logger;

    public GroupReportRunner(IApplicationDbContext db, IGroupReportScope scope,
        ILogger<GroupReportRunner> logger)
    {
        _db = db;
        _scope = scope;
        _logger = logger;
    }

    public async Task<GroupDefinition> LoadAsync(Guid groupId, CancellationToken ct)
    {
        // One row, and not company-filtered: under a group-company tenant context
        // the query filters would hide the group's own row. The id comes from the
        // request that was just authorized as a full access to it, so this exposes
        // nothing it was not already allowed to ask for.
        var company = await _db.Companies.AsNoTracking()
            .Where(c => c.Id == groupId)
            .Select(c => new { c.Id, c.Name, c.IsGroup })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException(nameof(Domain.Entities.Accounting.Company), groupId);

        if (!company.IsGroup)
            throw new ValidationException("This company is not a group company, so it has no combined reports.");

        // Only real companies. A GroupCompanyMember left pointing at a company
        // that was since switched to a group company can no longer be resolved
        // under the tenant filters, so it drops out of the combined figures
        // rather than aggregating against a missing company for no output.
        var members = await _db.GroupCompanyMembers.AsNoTracking()
            .Join(_db.Companies.AsNoTracking(),
                m => m.CompanyId, c => c.Id, (m, c) => new { m, c })
            .Where(x => x.m.GroupCompanyId == groupId)
            .OrderBy(x => x.m.SortOrder).ThenBy(x => x.c.Name)
            .Select(x => new { x.m.CompanyId, x.c.Name })
            .ToListAsync(ct);

        // A group whose members no longer resolve is refused here, so callers can always expect at
        // least one column.
        if (members.Count == 0)
            throw new ValidationException("This group has no companies left. Edit the group and add companies to it.");

        return new GroupDefinition(
            company.Id,
            company.Name,
            members.Select(m => new GroupMemberInfo(m.CompanyId, m.Name)).ToList());
    }

    public async Task<IReadOnlyList<GroupMemberResult<T>>> RunAsync<T>(GroupDefinition group,
        Func<Guid, Task<T>> perCompany, CancellationToken ct)
    {
        var results = new List<GroupMemberResult<T>>(group.Members.Count);

        // The scope is opened once, before the loop, and is disposed only after the last member
        // has run. Every per-company call therefore runs inside it.
        using var scope = _scope.Begin();
        foreach (var member in group.Members)
        {
            // Cancellation is checked before each member, so a cancelled run stops between
            // companies and returns no partial list.
            ct.ThrowIfCancellationRequested();
            try
            {
                results.Add(new GroupMemberResult<T>(member, await perCompany(member.CompanyId), null));
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown rather than recorded, or a cancelled request would come
                // back as a list of failed members.
                throw;
            }
            catch (Exception ex)
            {
                // One member's failure should not blank the other members'
                // figures. The error text is deliberately generic — a raw
                // exception could carry another tenant's id or configuration.
                _logger.LogWarning(ex,
                    "Group report: company {CompanyId} ({Company}) in group {GroupId} could not be loaded.",
                    member.CompanyId, member.Name, group.GroupId);
                // The entry keeps its place in the list, so results stay in member order and line
                // up with the column indexes. Its value is default(T), so callers must check the
                // error before reading it.
                results.Add(new GroupMemberResult<T>(member, default, "This company's figures could not be loaded."));
            }
        }

        return results;
    }
}
