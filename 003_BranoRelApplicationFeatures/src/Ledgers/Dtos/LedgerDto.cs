/*
 * Holds one ledger's data as an immutable positional record: its company, its account group (name
 * carried with the id), opening balance and balance type, tracking and interest flags, credit
 * terms, tax registration, contact and bank details.
 */
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Ledgers.Dtos;

/// <summary>
/// Parameters from IsTdsDeductable onward have defaults, so a caller may pass only the first
/// twenty-five values; the rest become false or null.
/// </summary>
public record LedgerDto(
    Guid Id,
    Guid CompanyId,
    string Name,
    Guid AccountGroupId,
    string AccountGroupName,
    decimal OpeningBalance,
    BalanceType OpeningBalanceType,
    bool IsBillWiseTrackingEnabled,
    bool IsCostCentresApplicable,
    bool IsInterestApplicable,
    decimal? CreditLimit,
    int? CreditPeriodDays,
    string? Gstin,
    GstRegistrationType? GstRegistrationType,
    string? State,
    bool IsActive,
    string? Address,
    string? PinCode,
    string? Pan,
    string? Email,
    string? PhoneNumber,
    string? BankName,
    string? BankAccountNumber,
    string? BankIfsc,
    string? BankBranch,
    bool IsTdsDeductable = false,
    string? TdsSection = null,
    decimal? TdsRatePercent = null,
    bool IsTcsCollectable = false,
    string? TcsSection = null,
    decimal? TcsRatePercent = null,
    string? ContactPerson = null,
    string? Country = null,
    string? Website = null,
    string? Industry = null,
    string? CrmStatus = null,
    string? CustomerSubgroup = null,
    string? AssignedExecutive = null,
    string? Alias = null,
    Guid? AssignedExecutiveId = null,
    decimal? GstRatePercent = null,
    Guid? RouteId = null
);
