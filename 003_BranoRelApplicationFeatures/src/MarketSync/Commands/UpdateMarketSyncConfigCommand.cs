/*
 * Creates or updates one company's market sync settings in a single call. The handler loads the
 * company's configuration with change tracking on. If none exists, it builds a new entity from the
 * request values and adds it. Otherwise it passes the same values to UpdateSettings on the loaded
 * entity. One SaveChangesAsync persists whichever path ran, and the saved entity is then mapped to
 * the returned DTO.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;
using BranoRel.Domain.Entities.Accounting;
using Microsoft.EntityFrameworkCore;
using MediatR;

namespace BranoRel.Application.Features.MarketSync.Commands;

/// <summary>
/// Tenant-scoped update for market sync configuration (ERP/Admin UI).
/// </summary>
public record UpdateMarketSyncConfigCommand(
    Guid CompanyId,
    UpdateMarketSyncConfigurationDto Dto) : IRequest<MarketSyncConfigurationDto>, ICompanyScopedRequest;

public class UpdateMarketSyncConfigCommandHandler : IRequestHandler<UpdateMarketSyncConfigCommand, MarketSyncConfigurationDto>
{
    private readonly IApplicationDbContext _db;

    public UpdateMarketSyncConfigCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<MarketSyncConfigurationDto> Handle(UpdateMarketSyncConfigCommand request, CancellationToken cancellationToken)
    {
        // This query is tracked, unlike the loyalty read queries, so changes made through
        // UpdateSettings are detected and written by the later save.
        var config = await _db.MarketSyncConfigurations.FirstOrDefaultAsync(c => c.CompanyId == request.CompanyId, cancellationToken);

        if (config == null)
        {
            // First configuration for this company: the company id and all thirteen settings come
            // from the request.
            config = new MarketSyncConfiguration(
                request.CompanyId,
                request.Dto.MarketApiUrl,
                request.Dto.MarketApiKey,
                request.Dto.InboundApiKey,
                request.Dto.AutoSyncEnabled,
                request.Dto.SyncIntervalMinutes,
                request.Dto.SyncCustomersEnabled,
                request.Dto.SyncSalesmenAndTargetsEnabled,
                request.Dto.SyncSalesOrdersEnabled,
                request.Dto.SyncSalesInvoicesEnabled,
                request.Dto.SyncPointsEnabled,
                request.Dto.SyncItemMasterEnabled,
                request.Dto.SyncPriceListsEnabled,
                request.Dto.SyncItemDispatchTrackEnabled);
            
            // Add marks the new entity for insert; without it, the save below would write nothing
            // for a first-time company.
            _db.MarketSyncConfigurations.Add(config);
        }
        else
        {
            // Receives the same thirteen request values, in the same order, as the constructor. A
            // setting added to one path has to be added to the other as well.
            config.UpdateSettings(
                request.Dto.MarketApiUrl,
                request.Dto.MarketApiKey,
                request.Dto.InboundApiKey,
                request.Dto.AutoSyncEnabled,
                request.Dto.SyncIntervalMinutes,
                request.Dto.SyncCustomersEnabled,
                request.Dto.SyncSalesmenAndTargetsEnabled,
                request.Dto.SyncSalesOrdersEnabled,
                request.Dto.SyncSalesInvoicesEnabled,
                request.Dto.SyncPointsEnabled,
                request.Dto.SyncItemMasterEnabled,
                request.Dto.SyncPriceListsEnabled,
                request.Dto.SyncItemDispatchTrackEnabled);
        }

        // Writes either the insert or the tracked update. The DTO is built only after this call
        // completes.
        await _db.SaveChangesAsync(cancellationToken);

        // The last-sync time, status, error message and details are only echoed back here; this
        // command never sets them.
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
