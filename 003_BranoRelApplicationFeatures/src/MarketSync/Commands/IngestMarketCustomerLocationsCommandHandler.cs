/*
 * Takes a batch of location rows, drops those with no customer id, and keeps one row per customer.
 * It then loads the company's matching ledgers in a single query. Each kept row has its capture
 * time clamped, is skipped when the ledger already holds a later fix, and otherwise goes through
 * SetLocation. Changes are saved once at the end, and the result reports counts and errors.
 */
using BranoRel.Application.Common.Interfaces;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MarketSync.Commands;

/// <summary>
/// Applies customer coordinates captured in Market Connect to the matching
/// ledgers through <c>Ledger.SetLocation</c>.
/// Rows are matched by customer id within the company; where several rows
/// carry the same id, the one captured most recently wins.
/// </summary>
public class IngestMarketCustomerLocationsCommandHandler : IRequestHandler<IngestMarketCustomerLocationsCommand, MarketCustomerLocationIngestResultDto>
{
    /// <summary>
    /// Checked against the raw row count before duplicates are merged, so repeated customer ids
    /// still count toward the limit.
    /// </summary>
    public const int MaxRows = 5000;

    private readonly IApplicationDbContext _db;
    private readonly IDateTimeProvider _clock;

    public IngestMarketCustomerLocationsCommandHandler(IApplicationDbContext db, IDateTimeProvider clock)
    {
        _db = db;
        _clock = clock;
    }

    public async Task<MarketCustomerLocationIngestResultDto> Handle(IngestMarketCustomerLocationsCommand request, CancellationToken ct)
    {
        var rows = request.Ingest.Locations ?? new List<MarketCustomerLocationDto>();
        if (rows.Count > MaxRows)
            throw new ValidationException($"Send at most {MaxRows:N0} locations at a time.");

        // Keep only the most recently captured row per customer.
        var newest = rows
            .Where(r => r.CustomerId != Guid.Empty)
            .GroupBy(r => r.CustomerId)
            .Select(g => g.OrderByDescending(r => r.CapturedAtUtc ?? DateTimeOffset.MinValue).First())
            .ToList();

        var ids = newest.Select(r => r.CustomerId).ToList();

        // Ledgers of other companies are never loaded, so their ids are reported as unknown
        // customers.
        var ourLedgers = await _db.Ledgers
            .Where(l => l.CompanyId == request.CompanyId && ids.Contains(l.Id))
            .ToDictionaryAsync(l => l.Id, ct);

        // Rows with an empty id were already filtered out of newest, so they are counted as
        // failures only here.
        int updated = 0, older = 0, failed = rows.Count(r => r.CustomerId == Guid.Empty);
        var errors = new List<string>();
        if (failed > 0)
            errors.Add($"{failed} row(s) without a customerId.");

        // Read once so every row shares one cutoff: with now at 12:00, a row stamped 12:04 keeps
        // its time, while one stamped 12:06 or with no time becomes 12:00.
        var now = _clock.UtcNow;
        foreach (var row in newest)
        {
            if (!ourLedgers.TryGetValue(row.CustomerId, out var ledger))
            {
                failed++;
                errors.Add($"{row.CustomerId}: no such customer in this company.");
                continue;
            }

            // Never stamped from a phone clock minutes in the future.
            var capturedAt = row.CapturedAtUtc is { } taken && taken <= now.AddMinutes(5)
                ? taken
                : now;

            // Equal times do not count as older, so a row matching the stored time still
            // overwrites it.
            if (ledger.GpsUpdatedAtUtc is { } current && current > capturedAt)
            {
                older++;   // ERP's fix was fresher
                continue;
            }

            try
            {
                var source = string.IsNullOrWhiteSpace(row.CapturedBy)
                    ? "Market Connect"
                    : "Market Connect: " + row.CapturedBy.Trim();

                ledger.SetLocation(row.Latitude, row.Longitude, row.AccuracyMetres, source, capturedAt);
                updated++;
            }
            catch (ArgumentException ex)
            {
                failed++;
                // Drops the parameter-name suffix that ArgumentException appends to its message.
                errors.Add($"{ledger.Name}: {ex.Message.Split(" (Parameter")[0]}");
            }
        }

        if (updated > 0)
            await _db.SaveChangesAsync(ct);

        // The total is the raw row count, including empty-id rows; the error list is capped at 50,
        // while failed counts every failure.
        return new MarketCustomerLocationIngestResultDto(rows.Count, updated, older, failed, errors.Take(50).ToList());
    }
}
