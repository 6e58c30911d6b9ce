/*
 * Immutable record holding one customer's reward points row: a rank, period point counts by kind,
 * an invoice count, and opening and current balances.
 */
using System;

namespace BranoRel.Application.Features.Reports.Dtos;

public record RewardPointsCustomerLineDto(
    Guid   LedgerId,
    string CustomerName,
    int    Rank,
    int    PointsEarnedInPeriod,
    int    PointsReversedInPeriod,
    int    PointsRedeemedInPeriod,
    int    PointsAdjustedInPeriod,
    int    NetPointsInPeriod,
    int    InvoiceCount,
    int    OpeningBalance,
    int    CurrentBalance);
