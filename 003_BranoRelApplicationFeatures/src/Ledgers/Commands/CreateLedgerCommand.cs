/*
 * Defines the input for creating a ledger as an immutable MediatR request whose response type is
 * LedgerDto, marked with ICompanyScopedRequest and carrying the owning CompanyId.
 */
namespace BranoRel.Application.Features.Ledgers.Commands;

using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Domain.Entities;
using BranoRel.Domain.Enums;
using MediatR;

/// <summary>
/// The first fifteen positional values have no defaults, so every caller must pass them, even if
/// only as null; the rest default to null or false, letting callers name just what they set. Record
/// equality compares by value, but Aliases is a List and compares by reference.
/// </summary>
public record CreateLedgerCommand(
    Guid CompanyId,
    string Name,
    Guid AccountGroupId,
    decimal OpeningBalance,
    BalanceType OpeningBalanceType,
    bool IsBillWiseTrackingEnabled,
    bool IsCostCentresApplicable,
    decimal? CreditLimit,
    int? CreditPeriodDays,
    string? Gstin,
    GstRegistrationType? GstRegistrationType,
    string? State,
    string? Address,
    string? Email,
    string? PhoneNumber,
    string? PinCode = null,
    string? Pan = null,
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
    string? BankName = null,
    string? BankAccountNumber = null,
    string? BankIfsc = null,
    string? BankBranch = null,
    bool IsInterestApplicable = false,
    Guid? RouteId = null) : IRequest<LedgerDto>, ICompanyScopedRequest;
