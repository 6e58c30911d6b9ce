/*
 * Immutable record shapes for a route collection: a full view with per-customer lines and
 * allocations, a lighter summary row, and request and result bodies for hand-over, cancellation
 * and notification.
 */
using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.RouteCollections;

/// <summary>
/// Each line ties an amount to one ledger; nothing here checks that Allocations, OnAccount or the
/// balances add up. Both sent timestamps default to null.
/// </summary>
public record RouteCollectionLineDto(
    Guid LedgerId,
    string? Name,
    string? Phone,
    decimal Amount,
    List<RouteCollectionAllocationDto> Allocations,
    decimal OnAccount,
    decimal BalanceBefore,
    decimal BalanceAfter,
    string? Note,
    DateTimeOffset? SmsSentAtUtc = null,
    DateTimeOffset? WhatsAppSentAtUtc = null);

/// <summary>
/// CustomerCount and TotalAmount are separate fields rather than values derived from Lines, and
/// Status accepts any string.
/// </summary>
public record RouteCollectionDto(
    Guid Id,
    string Number,
    DateOnly CollectionDate,
    string Status,
    Guid? RouteId,
    string? RouteName,
    Guid? LoadSheetId,
    string? LoadSheetNumber,
    string? CollectorName,
    string? CollectorPhone,
    string? Remarks,
    Guid CashLedgerId,
    string? CashLedgerName,
    Guid? ReceiptVoucherId,
    string? ReceiptVoucherNumber,
    int CustomerCount,
    decimal TotalAmount,
    List<RouteCollectionLineDto> Lines,
    DateTimeOffset? HandedOverAtUtc,
    string? HandedOverTo,
    decimal? HandedOverAmount,
    string? HandOverNote,
    string? CancelReason,
    DateTimeOffset CreatedAtUtc);

/// <summary>
/// Unlike the full record, the route, load sheet and collector names are non-nullable here.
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
/// Channel is an unrestricted string, and LedgerIds lists the ledgers to notify.
/// </summary>
public record NotifyRouteCollectionRequest(
    string Channel,
    List<Guid> LedgerIds);

/// <summary>
/// Error is nullable, but Message must always be supplied.
/// </summary>
public record RouteCollectionNotifyResultDto(
    Guid LedgerId,
    string Name,
    string Phone,
    bool Sent,
    string? Error,
    string Message);
