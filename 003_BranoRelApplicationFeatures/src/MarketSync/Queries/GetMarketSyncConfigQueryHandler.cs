/*
 * Returns a company's market sync settings as a DTO, creating and saving a default configuration
 * the first time one is requested. The handler looks up the first configuration row for the
 * company id, inserts defaults when none exists, then copies every entity field into
 * MarketSyncConfigurationDto. So this query can write to the database: the first call for a
 * company commits a new row with a generated inbound key.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;
using BranoRel.Domain.Entities.Accounting;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MarketSync.Queries;

public class GetMarketSyncConfigQueryHandler : IRequestHandler<GetMarketSyncConfigQuery, MarketSyncConfigurationDto>
{
    private readonly IApplicationDbContext _db;

    public GetMarketSyncConfigQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<MarketSyncConfigurationDto> Handle(GetMarketSyncConfigQuery request, CancellationToken cancellationToken)
    {
        // A null result means the company has no configuration yet, which sends control into the
        // default-creation branch below.
        var config = await _db.MarketSyncConfigurations
            .FirstOrDefaultAsync(c => c.CompanyId == request.CompanyId, cancellationToken);

        if (config == null)
        {
            // The false, 15 and eight true values are passed by position, so their meaning follows
            // the constructor's parameter order; the inbound key is a new Guid as 32 hex digits
            // without hyphens.
            config = new MarketSyncConfiguration(
                request.CompanyId,
                "https://market.api.local", // Default base URL
                null,
                Guid.NewGuid().ToString("N"), // Auto-generate a default inbound key
                false, 15,
                true, true, true, true, true, true, true,true
            );
            _db.MarketSyncConfigurations.Add(config);
            // Saved right away so later calls for this company find this row rather than building
            // another default.
            await _db.SaveChangesAsync(cancellationToken);
        }

        return new MarketSyncConfigurationDto(
            config.Id,
            config.CompanyId,
            config.MarketApiUrl,
            config.MarketApiKey,
            config.InboundApiKey,
            config.AutoSyncEnabled,
            config.SyncIntervalMinutes,
            config.SyncCustomersEnabled,
            config.SyncSalesmenAndTargetsEnabled,
            config.SyncSalesOrdersEnabled,
            config.SyncSalesInvoicesEnabled,
            config.SyncPointsEnabled,
            config.SyncItemMasterEnabled,
            config.SyncPriceListsEnabled,
            config.SyncItemDispatchTrackEnabled,
            config.LastSyncTime,
            config.LastSyncStatus,
            config.LastErrorMessage,
            config.LastSyncDetailsJson
        );
    }
}
