/*
 * Saves one company's setting for a report key, keeping a single row per company and key. The
 * validator checks the key and bounds the optional days, growth and minimum amount. The handler
 * then finds the key's catalog entry and blanks every field that the entry's ScopeKind, or the
 * table of default minimum amounts, does not cover. It then applies all four setters, saves, and
 * returns the stored values beside the catalog defaults and the group names.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Reports.Queries;
using BranoRel.Domain.Entities.Reports;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Threading;
using System.Threading.Tasks;

namespace BranoRel.Application.Features.Reports.Commands;

/// <summary>
/// Save (insert or update) one configuration line — "Account Groups and Items to include"
/// in one of the modals. Sets the groups, days, growth and minimum amount the
/// report key supports.
/// </summary>
public record UpsertReportConfigurationCommand(
    Guid CompanyId,
    string ReportKey,
    Guid? AccountGroupId,
    Guid? ItemGroupId,
    int? DaysThreshold = null,
    decimal? GrowthPercent = null,
    decimal? MinAmount = null) : IRequest<ReportConfigurationLineDto>, ICompanyScopedRequest;

public class UpsertReportConfigurationCommandValidator : AbstractValidator<UpsertReportConfigurationCommand>
{
    /// <summary>The growth rates the modal offers.</summary>
    private static readonly decimal[] AllowedGrowthPercents = { 10, 12, 15, 18, 20 };

    public UpsertReportConfigurationCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.ReportKey).NotEmpty()
            .Must(k => ReportConfigurationKeys.All.Contains(k))
            .WithMessage("Unknown report key.");
        // DaysThreshold!.Value is read only after When confirms a value, so a null skips the rule
        // instead of failing; the two rules below use the same guard.
        RuleFor(x => x.DaysThreshold!.Value).GreaterThan(0)
            .When(x => x.DaysThreshold.HasValue)
            .WithMessage("Days must be greater than 0.");
        // The bound 0.1e9m is 100,000,000, which the message writes with Indian digit grouping;
        // both ends of the range are allowed.
        RuleFor(x => x.MinAmount!.Value).InclusiveBetween(0, 0.1e9m)
            .When(x => x.MinAmount.HasValue)
            .WithMessage("Minimum amount must be between 0 and 10,00,00,000.");
        // Decimal equality ignores scale, so 15.0 passes just as 15 does, while 16 or 12.5 fail.
        RuleFor(x => x.GrowthPercent!.Value).Must(g => AllowedGrowthPercents.Contains(g))
            .When(x => x.GrowthPercent.HasValue)
            .WithMessage("Growth Assumption must be 10, 12, 15, 18 or 20 %.");
    }
}

public class UpsertReportConfigurationCommandHandler : IRequestHandler<UpsertReportConfigurationCommand, ReportConfigurationLineDto>
{
    private readonly IApplicationDbContext _db;

    public UpsertReportConfigurationCommandHandler(IApplicationDbContext db) => _db = db;

    /// <summary>
    /// Catalog.First throws InvalidOperationException if the catalog has no entry for the key,
    /// because the validator checks the key only against ReportConfigurationKeys.All.
    /// </summary>
    public async Task<ReportConfigurationLineDto> Handle(UpsertReportConfigurationCommand request, CancellationToken cancellationToken)
    {
        // The catalog definition drives which fields the key actually carries.
        var catalogEntry = GetReportConfigurationsQueryHandler
            .Catalog.First(c => c.ReportKey == request.ReportKey);

        var config = await _db.ReportConfigurations
            .FirstOrDefaultAsync(c => c.CompanyId == request.CompanyId && c.ReportKey == request.ReportKey, cancellationToken);
        // When no row exists yet for this company and key, a new entity is added to the context
        // here and inserted by SaveChangesAsync below.
        if (config is null)
        {
            config = new ReportConfiguration(request.CompanyId, request.ReportKey);
            _db.ReportConfigurations.Add(config);
        }

        // Fields this key does not support are passed as null.
        bool hasGroups = catalogEntry.ScopeKind is "AccountGroup" or "AccountGroupAndDays" or "AccountGroupItemGroupAndGrowth";
        Guid? accountGroupId = hasGroups ? request.AccountGroupId : null;
        Guid? itemGroupId = (catalogEntry.ScopeKind == "ItemGroup" || catalogEntry.ScopeKind == "AccountGroupItemGroupAndGrowth") ? request.ItemGroupId : null;
        int? daysThreshold = (catalogEntry.ScopeKind == "Days" || catalogEntry.ScopeKind == "AccountGroupAndDays") ? request.DaysThreshold : null;
        decimal? growthPercent = catalogEntry.ScopeKind == "AccountGroupItemGroupAndGrowth" ? request.GrowthPercent : null;
        // "Exclude Debtors Up To" — money-carrying keys only.
        decimal? minAmount = GetReportConfigurationsQueryHandler.DefaultMinAmounts.ContainsKey(catalogEntry.ReportKey)
            ? (request.MinAmount.HasValue ? Math.Round(request.MinAmount.Value, 2, MidpointRounding.AwayFromZero) : null)
            : null;

        // All four setters run on every save, so a field the key does not carry is cleared even if
        // an older row held a value. The minimum amount was rounded to two places away from zero,
        // so 1234.565 becomes 1234.57.
        config.SetGroups(accountGroupId, itemGroupId);
        config.SetDays(daysThreshold);
        config.SetGrowth(growthPercent);
        config.SetMinAmount(minAmount);
        await _db.SaveChangesAsync(cancellationToken);

        // Group names are read after saving with AsNoTracking; if a stored id matches no group,
        // FirstOrDefaultAsync leaves the name null.
        string? accountGroupName = null;
        if (config.AccountGroupId.HasValue)
        {
            accountGroupName = await _db.AccountGroups.AsNoTracking()
                .Where(g => g.Id == config.AccountGroupId.Value)
                .Select(g => g.Name)
                .FirstOrDefaultAsync(cancellationToken);
        }
        string? itemGroupName = null;
        if (config.ItemGroupId.HasValue)
        {
            itemGroupName = await _db.StockItemGroups.AsNoTracking()
                .Where(g => g.Id == config.ItemGroupId.Value)
                .Select(g => g.Name)
                .FirstOrDefaultAsync(cancellationToken);
        }

        // Days and growth are returned twice, once as saved and once as the catalog default; the
        // default minimum amount is null for keys missing from DefaultMinAmounts.
        return new ReportConfigurationLineDto(
            catalogEntry.ReportKey, catalogEntry.ReportName, catalogEntry.ScopeKind, catalogEntry.ScopeNote,
            config.AccountGroupId, config.ItemGroupId, accountGroupName, itemGroupName,
            config.DaysThreshold, catalogEntry.DaysThreshold,
            config.GrowthPercent, catalogEntry.GrowthPercent,
            config.MinAmount,
            GetReportConfigurationsQueryHandler.DefaultMinAmounts.TryGetValue(catalogEntry.ReportKey, out decimal defMin) ? defMin : null);
    }
}
