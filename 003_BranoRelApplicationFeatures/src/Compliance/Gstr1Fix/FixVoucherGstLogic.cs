/*
 * Defines input and result shapes for GST corrections: buyer state and GSTIN per voucher with an
 * optional party-ledger flag, HSN code and rate per stock item, and counts of updated vouchers,
 * ledgers and items plus skipped entries.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Domain.Enums;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Compliance;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.Compliance.Gstr1Fix;

public record GstVoucherFixInput(Guid VoucherId, string? BuyerState, string? BuyerGstin, bool UpdatePartyLedger = false);
/// <summary>
/// Both HsnCode and GstRatePercent are nullable, so an input can carry either value without the
/// other.
/// </summary>
public record GstItemFixInput(Guid StockItemId, string? HsnCode, decimal? GstRatePercent);
public record GstFixResultDto(int VouchersUpdated, int LedgersUpdated, int ItemsUpdated, IReadOnlyList<string> Skipped);
