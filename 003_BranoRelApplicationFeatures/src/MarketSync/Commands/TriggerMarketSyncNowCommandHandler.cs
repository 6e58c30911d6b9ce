/*
 * Runs an on-demand, two-way MarketConnect sync for one company and records how it went. A named
 * lock taken through the database ensures only one run per company at a time, and a busy lock
 * returns a "Skipped" result at once. The handler loads the company's sync configuration, creating
 * one if none exists, and saves a new log row. It then runs up to eight stages in a fixed order,
 * each gated by a configuration flag and by the requested module. Each stage either exports data
 * through a mediator query and pushes it with the client, or pulls data with the client and
 * ingests it through a mediator command. The counts and per-stage summaries are written to both
 * the log row and the configuration, in a final save on success and on failure alike.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Locking;
using BranoRel.Application.Features.MarketSync.Dtos;
using BranoRel.Application.Features.MarketSync.Queries;
using BranoRel.Domain.Entities.Accounting;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.MarketSync.Commands;

/// <summary>
/// MediatR handler for TriggerMarketSyncNowCommand; nested queries and ingest commands are sent
/// back through the same mediator, and all remote calls go through the injected client.
/// </summary>
public class TriggerMarketSyncNowCommandHandler : IRequestHandler<TriggerMarketSyncNowCommand, MarketSyncExecutionResultDto>
{
    /// <summary>
    /// Shared by the lock, the configuration lookup, the log row and every save, so they all run on
    /// one context.
    /// </summary>
    private readonly IApplicationDbContext _db;
    private readonly IMediator _mediator;
    private readonly IMarketConnectClient _client;
    private readonly ILogger<TriggerMarketSyncNowCommandHandler> _logger;

    /// <summary>Name of the advisory lock keyed by company, used to prevent concurrent syncs against the same MarketConnect tenant.</summary>
    public static string MarketSyncLockName(Guid companyId) => $"MarketSync:{companyId:N}";

    public TriggerMarketSyncNowCommandHandler(
        IApplicationDbContext db,
        IMediator mediator,
        IMarketConnectClient client,
        ILogger<TriggerMarketSyncNowCommandHandler> logger)
    {
        _db = db;
        _mediator = mediator;
        _client = client;
        _logger = logger;
    }

    public async Task<MarketSyncExecutionResultDto> Handle(TriggerMarketSyncNowCommand request, CancellationToken cancellationToken)
    {
        // A timeout of 0 means a second request for the same company does not queue; it gets null
        // here and returns. The lock name is "MarketSync:" followed by the company id as 32 hex
        // digits with no hyphens.
        var syncLock = await SqlAppLock.TryAcquireAsync(_db.Database, MarketSyncLockName(request.CompanyId), 0, cancellationToken);
        if (syncLock is null)
        {
            // No log row exists yet, so the result carries Guid.Empty as its id and all counts are
            // zero.
            return new MarketSyncExecutionResultDto(
                Guid.Empty, false, "Skipped", request.SyncModule, "Bidirectional", 0, 0, 0,
                "A MarketConnect sync for this company is already running (on this or another ElraTro server). Try again when it finishes.", null);
        }

        // Disposing the lock at the end of this block releases it after the final save, whether
        // the try or the catch branch returns.
        await using (syncLock)
        {
            var config = await _db.MarketSyncConfigurations
                .FirstOrDefaultAsync(c => c.CompanyId == request.CompanyId, cancellationToken);

            // The first sync for a company creates a configuration with a default API URL and
            // saves it, so the later RecordSyncOutcome call updates a tracked, persisted row.
            if (config == null)
            {
                config = new MarketSyncConfiguration(request.CompanyId, "https://market.api.local");
                _db.MarketSyncConfigurations.Add(config);
                await _db.SaveChangesAsync(cancellationToken);
            }

            // The log row is saved before any stage runs, so it is persisted and has an id even if
            // a stage later throws; that id is returned in both results.
            var log = new MarketSyncLog(request.CompanyId, request.TriggerType, request.SyncModule, "Bidirectional");
            _db.MarketSyncLogs.Add(log);
            await _db.SaveChangesAsync(cancellationToken);

            // These totals add up across stages. The catch block reads them too, so a failed run
            // still reports the work done before the exception.
            int totalProcessed = 0, totalSucceeded = 0, totalFailed = 0;
            var stageSummaries = new Dictionary<string, object>();

            try
            {
                // With "All", every enabled stage runs; otherwise only the stage whose name
                // matches, ignoring case. A module name that matches no stage runs nothing and
                // ends as "Success" with zero counts.
                var syncAll = string.Equals(request.SyncModule, "All", StringComparison.OrdinalIgnoreCase);

                // 1. Customers
                if (config.SyncCustomersEnabled && (syncAll || string.Equals(request.SyncModule, "Customers", StringComparison.OrdinalIgnoreCase)))
                {
                    var customersDto = await _mediator.Send(new ExportMarketCustomersQuery(request.CompanyId, OnlyActive: true), cancellationToken);
                    // Push stages treat the batch as one unit: one bool decides the whole count.
                    // For example, 40 customers with a false result add 40 to failed.
                    var res = await _client.PushCustomersAsync(config.MarketApiUrl, config.MarketApiKey, customersDto, cancellationToken);
                    totalProcessed += customersDto.Count;
                    if (res) totalSucceeded += customersDto.Count; else totalFailed += customersDto.Count;
                    stageSummaries["Customers"] = new { Count = customersDto.Count, Success = res };
                }

                // 2. Salesmen & Targets
                if (config.SyncSalesmenAndTargetsEnabled && (syncAll || string.Equals(request.SyncModule, "SalesmenTargets", StringComparison.OrdinalIgnoreCase)))
                {
                    // A null pull skips ingestion, and the stage adds no totals and no summary
                    // entry.
                    var targetsDto = await _client.PullSalesmenTargetsAsync(config.MarketApiUrl, config.MarketApiKey, cancellationToken);
                    if (targetsDto != null)
                    {
                        // Counts come from the ingest result rather than the size of the pulled
                        // data, so per-record failures inside the batch are reflected.
                        var res = await _mediator.Send(new IngestMarketSalesmenTargetsCommand(request.CompanyId, targetsDto), cancellationToken);
                        totalProcessed += res.RecordsProcessed;
                        totalSucceeded += res.RecordsSucceeded;
                        totalFailed += res.RecordsFailed;
                        stageSummaries["SalesmenTargets"] = res;
                    }
                }

                // 3. Sales Orders
                if (config.SyncSalesOrdersEnabled && (syncAll || string.Equals(request.SyncModule, "SalesOrders", StringComparison.OrdinalIgnoreCase)))
                {
                    // All orders are requested, since no since value is passed. Each order is
                    // ingested by its own command, so an unsuccessful order is counted and the
                    // loop moves on to the next one.
                    var ordersDto = await _client.PullSalesOrdersAsync(config.MarketApiUrl, config.MarketApiKey, since: null, ct: cancellationToken);
                    int orderSucceeded = 0;
                    int orderFailed = 0;
                    
                    foreach (var order in ordersDto)
                    {
                        totalProcessed++;
                        var ingestRes = await _mediator.Send(new IngestMarketSalesOrderCommand(request.CompanyId, order), cancellationToken);
                        if (ingestRes.Success)
                        {
                            totalSucceeded++;
                            orderSucceeded++;
                        }
                        else
                        {
                            totalFailed++;
                            orderFailed++;
                        }
                    }
                    // Stage-local counters give this stage its own figures apart from the running
                    // totals.
                    stageSummaries["SalesOrders"] = new { Count = ordersDto.Count, Succeeded = orderSucceeded, Failed = orderFailed };
                }

                // 4. Sales Invoices
                if (config.SyncSalesInvoicesEnabled && (syncAll || string.Equals(request.SyncModule, "SalesInvoices", StringComparison.OrdinalIgnoreCase)))
                {
                    // Passes a limit of 100 to the export query; the count used below is that of
                    // the returned list.
                    var invoicesDto = await _mediator.Send(new ExportMarketSalesInvoicesQuery(request.CompanyId, Limit: 100), cancellationToken);
                    var res = await _client.PushSalesInvoicesAsync(config.MarketApiUrl, config.MarketApiKey, invoicesDto, cancellationToken);
                    totalProcessed += invoicesDto.Count;
                    if (res) totalSucceeded += invoicesDto.Count; else totalFailed += invoicesDto.Count;
                    stageSummaries["SalesInvoices"] = new { Count = invoicesDto.Count, Success = res };
                }

                // 5. Loyalty Points
                if (config.SyncPointsEnabled && (syncAll || string.Equals(request.SyncModule, "LoyaltyPoints", StringComparison.OrdinalIgnoreCase)))
                {
                    var pointsDto = await _mediator.Send(new ExportMarketLoyaltyPointsQuery(request.CompanyId, TransactionLimit: 50), cancellationToken);
                    var res = await _client.PushLoyaltyPointsAsync(config.MarketApiUrl, config.MarketApiKey, pointsDto, cancellationToken);
                    // Balances and recent transactions both count as items. For example, 10
                    // balances and 50 transactions with a false push add 60 to processed and 60 to
                    // failed.
                    totalProcessed += pointsDto.Balances.Count + pointsDto.RecentTransactions.Count;
                    if (res) totalSucceeded += pointsDto.Balances.Count + pointsDto.RecentTransactions.Count;
                    else totalFailed += pointsDto.Balances.Count + pointsDto.RecentTransactions.Count;
                    stageSummaries["LoyaltyPoints"] = new { Balances = pointsDto.Balances.Count, Transactions = pointsDto.RecentTransactions.Count, Success = res };
                }

                // 6. Items (Stock Master)
                if (config.SyncItemMasterEnabled && (syncAll || string.Equals(request.SyncModule, "Items", StringComparison.OrdinalIgnoreCase)))
                {
                    var itemsDto = await _mediator.Send(new ExportMarketItemsQuery(request.CompanyId, OnlyActive: true), cancellationToken);
                    var res = await _client.PushItemsAsync(config.MarketApiUrl, config.MarketApiKey, itemsDto, cancellationToken);
                    totalProcessed += itemsDto.Count;
                    if (res) totalSucceeded += itemsDto.Count; else totalFailed += itemsDto.Count;
                    stageSummaries["Items"] = new { Count = itemsDto.Count, Success = res };
                }

                // 7. Price Lists
                if (config.SyncPriceListsEnabled && (syncAll || string.Equals(request.SyncModule, "PriceLists", StringComparison.OrdinalIgnoreCase)))
                {
                    var pricesDto = await _mediator.Send(new ExportMarketPriceListsQuery(request.CompanyId), cancellationToken);
                    var res = await _client.PushPriceListsAsync(config.MarketApiUrl, config.MarketApiKey, pricesDto, cancellationToken);
                    totalProcessed += pricesDto.Count;
                    if (res) totalSucceeded += pricesDto.Count; else totalFailed += pricesDto.Count;
                    stageSummaries["PriceLists"] = new { Count = pricesDto.Count, Success = res };
                }

                // 8. Dispatch Tracking
                if (config.SyncItemDispatchTrackEnabled && (syncAll || string.Equals(request.SyncModule, "DispatchTracking", StringComparison.OrdinalIgnoreCase)))
                {
                    var dispatchDto = await _mediator.Send(new ExportMarketDispatchTrackingQuery(request.CompanyId, Limit: 100), cancellationToken);
                    var res = await _client.PushDispatchTrackAsync(config.MarketApiUrl, config.MarketApiKey, dispatchDto, cancellationToken);
                    totalProcessed += dispatchDto.Count;
                    if (res) totalSucceeded += dispatchDto.Count; else totalFailed += dispatchDto.Count;
                    stageSummaries["DispatchTracking"] = new { Count = dispatchDto.Count, Success = res };
                }

                // With no failures the status is "Success", zero succeeded included; 60 succeeded
                // and 40 failed gives "Partial"; 0 succeeded and 40 failed gives "Failed".
                var finalStatus = totalFailed == 0 ? "Success" : (totalSucceeded > 0 ? "Partial" : "Failed");
                // Holds only the stages that ran, keyed by stage name; the same JSON goes to both
                // the log and the configuration.
                var summaryJson = JsonSerializer.Serialize(stageSummaries);

                // The log and the configuration are both updated in memory and then written by the
                // single save that follows.
                log.Complete(finalStatus, totalProcessed, totalSucceeded, totalFailed, null, summaryJson);
                config.RecordSyncOutcome(finalStatus, null, summaryJson);

                await _db.SaveChangesAsync(cancellationToken);

                // The success flag is true only when nothing failed, so a "Partial" run reports
                // false while its status text tells it apart from "Failed".
                return new MarketSyncExecutionResultDto(
                    log.Id,
                    totalFailed == 0,
                    finalStatus,
                    request.SyncModule,
                    "Bidirectional",
                    totalProcessed,
                    totalSucceeded,
                    totalFailed,
                    $"MarketConnect synchronization completed with status '{finalStatus}'. Processed {totalProcessed} items ({totalSucceeded} succeeded, {totalFailed} failed).",
                    summaryJson);
            }
            catch (Exception ex)
            {
                // Any exception from a stage, from the client or from a mediator call, ends the
                // run here; later stages are not attempted.
                _logger.LogError(ex, "Error occurred during MarketConnect sync execution for Company {CompanyId}", request.CompanyId);
                // The error JSON holds the message, the stack trace and the summaries of the
                // stages that finished before the exception.
                var errJson = JsonSerializer.Serialize(new { ex.Message, ex.StackTrace, Stages = stageSummaries });
                log.Complete("Failed", totalProcessed, totalSucceeded, totalFailed, ex.Message, errJson);
                config.RecordSyncOutcome("Failed", ex.Message, errJson);

                await _db.SaveChangesAsync(cancellationToken);

                // Reports "Failed" with the totals reached before the exception, using the id of
                // the log row saved at the start.
                return new MarketSyncExecutionResultDto(
                    log.Id,
                    false,
                    "Failed",
                    request.SyncModule,
                    "Bidirectional",
                    totalProcessed,
                    totalSucceeded,
                    totalFailed,
                    $"MarketConnect sync error: {ex.Message}",
                    errJson);
            }
        }
    }
}
