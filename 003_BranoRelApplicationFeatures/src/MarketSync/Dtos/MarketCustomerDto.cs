/*
 * Carries a customer's contact, tax, credit, balance, loyalty and optional route and GPS details
 * as one immutable positional record.
 */
using System;

namespace BranoRel.Application.Features.MarketSync.Dtos;
/// <summary>
/// The trailing route, balance-date and GPS parameters default to null, so constructors may omit
/// them; equality compares every property by value.
/// </summary>
public record MarketCustomerDto(
    Guid Id,
    string Code,
    string Name,
    string GroupName,
    string ContactPerson,
    string Phone,
    string Email,
    string Address,
    string City,
    string State,
    string Pincode,
    string Pan,
    string Gstin,
    decimal CreditLimit,
    int CreditPeriodDays,
    decimal OpeningBalance,
    decimal CurrentBalance,
    string BalanceType,
    string PriceListName,
    long LoyaltyPointsBalance,
    bool IsActive,
    Guid? RouteId = null,
    string RouteName = null,
    DateTime? BalanceAsOfUtc = null,
    decimal? Latitude = null,
    decimal? Longitude = null,
    int? GpsAccuracyMetres = null,
    DateTimeOffset? GpsUpdatedAtUtc = null
    );
