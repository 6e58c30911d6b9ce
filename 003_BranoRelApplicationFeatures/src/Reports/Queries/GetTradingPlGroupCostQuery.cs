using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Reports;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Resolves the Group Cost ledger set of the GST Trading + Profit &amp; Loss report for a
/// company, so the frontend can pre-fill its draft rows, and reports whether the head's
/// notes are still the default ones.
/// </summary>
public record GetTradingPlGroupCostQuery(Guid CompanyId)
    : IRequest<TradingPlGroupCostDto>, ICompanyScopedRequest;

/// <summary>
/// Loads every group, ledger and head configuration of the company and lets GpPlHeadMapper decide
/// which ledgers fall under the Group Cost head.
/// </summary>
public class GetTradingPlGroupCostQueryHandler
    : IRequestHandler<GetTradingPlGroupCostQuery, TradingPlGroupCostDto>
{
    private readonly IApplicationDbContext _db;

    public GetTradingPlGroupCostQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<TradingPlGroupCostDto> Handle(GetTradingPlGroupCostQuery request,
        CancellationToken cancellationToken)
    {
        var groups = await _db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);

        var ledgers = await _db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);

        var configs = await _db.GpPlHeadConfigurations.AsNoTracking()
            .Where(c => c.CompanyId == request.CompanyId)
            .ToDictionaryAsync(c => c.HeadKey, cancellationToken);

        var mapping = GpPlHeadMapper.Resolve(groups, ledgers, configs);

        // Ledger ids are sorted so repeated calls return the same order; a missing GroupCost entry
        // yields an empty list rather than an error.
        var ledgerIds = mapping.Ledgers.TryGetValue("GroupCost", out var set)
            ? set.OrderBy(id => id).ToList()
            : new List<Guid>();

        // Notes count as default only when the mapper reports no GroupCost entry in DefaultNotes.
        var notesAreDefault = !mapping.DefaultNotes.ContainsKey("GroupCost");

        return new TradingPlGroupCostDto(ledgerIds, notesAreDefault);
    }
}
