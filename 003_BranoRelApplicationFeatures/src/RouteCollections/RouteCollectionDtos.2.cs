using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.RouteCollections;

/// <summary>
/// Hand-over fields stay null until the collection is handed over; HandedOverAmount is stored
/// separately from TotalAmount, so the two can differ.
/// </summary>
public record RouteCollectionSummaryDto(
    Guid Id,
    string Number,
    DateOnly CollectionDate,
    string Status,
    string RouteName,
    string LoadSheetNumber,
    string CollectorName,
    int CustomerCount,
    decimal TotalAmount,
    string? ReceiptVoucherNumber,
    Guid? ReceiptVoucherId,
    DateTimeOffset? HandedOverAtUtc,
    string? HandedOverTo,
    decimal? HandedOverAmount);

public record HandOverRouteCollectionRequest(
    string ReceivedBy,
    decimal Amount,
    string? Note);

public record CancelRouteCollectionRequest(string Reason);

/// <summary>
/// LedgerIds selects which customers on the collection get a notification.
/// </summary>
public record NotifyRouteCollectionRequest(
    string Channel,
    List<Guid> LedgerIds);

/// <summary>
/// One result per ledger; Error is set when Sent is false.
/// </summary>
public record RouteCollectionNotifyResultDto(
    Guid LedgerId,
    string Name,
    string Phone,
    bool Sent,
    string? Error,
    string Message);
