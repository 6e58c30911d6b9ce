/*
 * Runs as a hosted loop that waits one minute, then calls the store's Purge with the current UTC
 * time once an hour, logging how many links it removed. Cancellation during either wait ends the
 * loop quietly.
 */
using BranoRel.Application.Features.CustomerSharing;
using Microsoft.Extensions.Hosting;

namespace BranoRel.Api.Services;

/// <summary>Once an hour, removes expired invoice links and orphaned PDFs.</summary>
public sealed class InvoiceLinkPurgeService : BackgroundService
{
    private readonly IInvoiceLinkStore _store;
    private readonly ILogger<InvoiceLinkPurgeService> _logger;

    public InvoiceLinkPurgeService(IInvoiceLinkStore store, ILogger<InvoiceLinkPurgeService> logger)
    {
        _store = store;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var removed = _store.Purge(DateTimeOffset.UtcNow);
                if (removed > 0) _logger.LogInformation("Removed {Count} expired invoice PDF link(s).", removed);
            }
            catch (Exception ex)
            {
                // A failed pass is only logged, so the loop keeps running and tries again an hour
                // later.
                _logger.LogWarning(ex, "Invoice PDF link clean-up failed.");
            }

            try
            {
                await Task.Delay(TimeSpan.FromHours(1), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Leaving by break, not rethrowing, lets shutdown finish without an exception.
                break;
            }
        }
    }
}
