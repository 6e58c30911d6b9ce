/*
 * Immutable record describing a sync run: direction, entity count, status, duration in
 * milliseconds and message.
 */
using System;

namespace ElraTro.Desktop.Client.Models;

public record SyncLogEntry(
    Guid Id,
    DateTimeOffset TimestampUtc,
    Guid CompanyId,
    string Direction,
    int EntityCount,
    string Status,
    long DurationMs,
    string Message);
