/*
 * Immutable records holding results that compare GpPl amounts per head with standard P&L amounts,
 * with optional per-ledger breakdowns and a ledger list.
 */
using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Details defaults to null when omitted, so readers must handle null as well as an empty list.
/// </summary>
public record GpPlVerificationItemDto(
    string HeadKey,
    string HeadName,
    string Section,
    decimal GpPlAmount,
    decimal StandardPlAmount,
    decimal Variance,
    string Status,
    string Notes,
    IReadOnlyList<GpPlVarianceDetailDto>? Details = null);

/// <summary>
/// LedgerId is nullable, so a breakdown row need not point to a ledger.
/// </summary>
public record GpPlVarianceDetailDto(
    string Kind,
    int Level,
    Guid? LedgerId,
    string Name,
    string GroupName,
    decimal GpPlAmount,
    decimal StandardAmount,
    decimal Difference,
    decimal Impact,
    string Reason,
    string MappedHeads);

/// <summary>
/// Unlike detail rows, LedgerId here is non-nullable, so each entry identifies a ledger.
/// </summary>
public record GpPlUnmappedLedgerDto(
    Guid LedgerId,
    string LedgerName,
    string AccountGroupName,
    string Nature,
    decimal Amount);
