/*
 * Carries the new values for one ledger within a company as an immutable MediatR request, whose
 * handler answers with a LedgerDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Enums;
using BranoRel.Application.Features.Ledgers.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Ledgers.Commands;

/// <summary>
/// Each positional parameter becomes an init-only property. The parameters from IsTdsDeductable
/// onward default to false or null, so callers may leave them out. Record equality compares Aliases
/// by list reference, not by its contents.
/// </summary>
public record UpdateLedgerCommand(
    Guid CompanyId,
    Guid LedgerId,
    string Name,
    Guid AccountGroupId,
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
    string? Address,
    string? PinCode,
    string? Pan,
    string? Email,
    string? PhoneNumber,
    string? BankName,
    string? BankAccountNumber,
    string? BankIfsc,
    string? BankBranch,
    bool IsActive,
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
    Guid? AssignedExecutiveId = null,
    List<string>? Aliases = null,
    decimal? GstRatePercent = null,
    Guid? RouteId = null
) : IRequest<LedgerDto>, ICompanyScopedRequest;
