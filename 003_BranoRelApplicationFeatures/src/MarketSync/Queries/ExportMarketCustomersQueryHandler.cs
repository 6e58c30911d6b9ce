using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.LoadSheets;
using BranoRel.Application.Features.MarketSync.Dtos;
using BranoRel.Application.Features.Routes;
using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Application.Features.MarketSync.Queries;

/// <summary>
/// Builds the MarketConnect customer master for one company: the ledgers under Sundry Debtors
/// with their current balance, assigned price list, loyalty points and route.
/// </summary>
public class ExportMarketCustomersQueryHandler
    : IRequestHandler<ExportMarketCustomersQuery, List<MarketCustomerDto>>
{
    private readonly IApplicationDbContext _db;

    public ExportMarketCustomersQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<List<MarketCustomerDto>> Handle(
        ExportMarketCustomersQuery request,
        CancellationToken cancellationToken)
    {
        var debtorGroups = await DebtorLedgers.GroupIdsAsync(_db, request.CompanyId, cancellationToken);

        IQueryable<Ledger> query = _db.Ledgers
            .AsNoTracking()
            .Include(l => l.AccountGroup)
            .Where(l => l.CompanyId == request.CompanyId && debtorGroups.Contains(l.AccountGroupId));

        if (request.OnlyActive)
            query = query.Where(l => l.IsActive);

        // As with the items export, a null, zero or negative limit returns every customer.
        if (request.Limit is { } limit && limit > 0)
            query = query.OrderBy(l => l.Name).Take(limit);

        var ledgers = await query.ToListAsync(cancellationToken);

        // Returning early skips the balance, price list and points queries when no customer matches.
        if (ledgers.Count == 0)
            return [];

        var ids = ledgers.Select(l => l.Id).ToList();

        // Opening balance plus posted movements; positive is owed by the customer (debit).
        var balances = await LoadSheetBuilder.BalancesAsync(_db, request.CompanyId, ids, cancellationToken);
        var balanceAsOf = DateTime.UtcNow;

        // The active assignment a customer got last names its price list.
        var priceLists = (await _db.CustomerPriceListAssignments
                .AsNoTracking()
                .Include(a => a.PriceList)
                .Where(a => a.CompanyId == request.CompanyId && a.IsActive && ids.Contains(a.LedgerId))
                .ToListAsync(cancellationToken))
            .GroupBy(a => a.LedgerId)
            .ToDictionary(g => g.Key, g =>
            {
                var a = g.OrderByDescending(x => x.StartDate ?? DateTime.MinValue).First();
                return a.PriceList?.Name ?? a.SlabName;
            });

        // Points balance is the sum of all point movements, never below zero (as in the loyalty feed).
        var points = await _db.RewardPointTransactions
            .AsNoTracking()
            .Where(t => t.CompanyId == request.CompanyId && ids.Contains(t.LedgerId))
            .GroupBy(t => t.LedgerId)
            .Select(g => new { LedgerId = g.Key, Points = g.Sum(t => (long)t.Points) })
            .ToDictionaryAsync(x => x.LedgerId, x => Math.Max(0L, x.Points), cancellationToken);

        var routeIds = ledgers.Where(l => l.RouteId.HasValue).Select(l => l.RouteId!.Value).Distinct().ToList();
        var routes = routeIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.SalesRoutes.AsNoTracking()
                .Where(r => routeIds.Contains(r.Id))
                .ToDictionaryAsync(r => r.Id, r => r.Name, cancellationToken);

        var result = new List<MarketCustomerDto>();
        foreach (var l in ledgers)
        {
            var balance = balances.TryGetValue(l.Id, out var b) ? b : 0m;
            // A route id is sent only when its route row exists, so a dangling id is not exposed.
            var routeName = l.RouteId is { } rid && routes.TryGetValue(rid, out var rn) ? rn : null;

            // A blank alias falls back to the first eight characters of the ledger id in upper
            // case, so every exported customer has a non-empty code.
            result.Add(new MarketCustomerDto(
                Id: l.Id,
                Code: string.IsNullOrWhiteSpace(l.Alias) ? l.Id.ToString().Substring(0, 8).ToUpperInvariant() : l.Alias,
                Name: l.Name,
                GroupName: l.AccountGroup?.Name ?? string.Empty,
                ContactPerson: l.ContactPerson ?? string.Empty,
                Phone: l.PhoneNumber ?? string.Empty,
                Email: l.Email ?? string.Empty,
                Address: l.Address ?? string.Empty,
                City: string.Empty,
                State: l.State ?? string.Empty,
                Pincode: l.PinCode ?? string.Empty,
                Pan: l.Pan ?? string.Empty,
                Gstin: l.Gstin ?? string.Empty,
                CreditLimit: l.CreditLimit ?? 0m,
                CreditPeriodDays: l.CreditPeriodDays ?? 0,
                OpeningBalance: l.OpeningBalance,
                CurrentBalance: Math.Round(Math.Abs(balance), 2, MidpointRounding.AwayFromZero),
                BalanceType: balance >= 0 ? "Debit" : "Credit",
                PriceListName: priceLists.GetValueOrDefault(l.Id) ?? string.Empty,
                LoyaltyPointsBalance: points.GetValueOrDefault(l.Id),
                IsActive: l.IsActive,
                RouteId: routeName is not null ? l.RouteId : null,
                RouteName: routeName!,
                BalanceAsOfUtc: balanceAsOf,
                Latitude: l.Latitude,
                Longitude: l.Longitude,
                GpsAccuracyMetres: l.GpsAccuracyMetres,
                GpsUpdatedAtUtc: l.GpsUpdatedAtUtc
            ));
        }

        return result;
    }
}
