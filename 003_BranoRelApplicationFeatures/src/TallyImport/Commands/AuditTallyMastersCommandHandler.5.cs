/*
 * Grades each requested chart-of-accounts id by how active it is. It loads only the group nature,
 * balance and active flag from the database, then grades the rows in memory.
 */
using FluentValidation;
using MediatR;
using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Domain.Entities.TallyEntities;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.TallyImport.Commands;

public partial class AuditTallyMastersCommandHandler : IRequestHandler<AuditTallyMastersCommand, TallyMastersAuditDto>
{
    public async Task<Dictionary<Guid, ErpActivity>> LoadActivityAsync(List<Guid> ids)
    {
        if (ids.Count == 0) return new();
        // Global query filters are bypassed, so rows they would hide are still graded. Ids with no
        // matching row are absent from the result.
        var rows = await _ctx.ChartOfAccounts
            .IgnoreQueryFilters()
            .Where(c => ids.Contains(c.Id))
            .Select(c => new { c.Id, c.NatureOfGroup, c.CurrentBalance, c.IsActive })
            .ToListAsync();

        var high = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "Sales Accounts", "Purchase Accounts", "Direct Expenses", "Indirect Expenses" };
        var low = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "Capital Account", "Loans (Liability)", "Fixed Assets", "Current Assets", "Investments", "Reserves & Surplus" };

        // A nonzero balance makes any group High. For example, a Fixed Assets row with balance 500
        // is High, and with 0 it is Low. Unlisted groups fall back to the active flag.
        return rows.ToDictionary(r => r.Id, r =>
            high.Contains(r.NatureOfGroup) || r.CurrentBalance != 0
                ? ErpActivity.High
                : low.Contains(r.NatureOfGroup)
                    ? ErpActivity.Low
                    : r.IsActive ? ErpActivity.Low : ErpActivity.None);
    }
}
