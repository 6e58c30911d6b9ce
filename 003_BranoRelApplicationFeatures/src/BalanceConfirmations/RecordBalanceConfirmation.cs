/*
 * Carries a request to record a ledger balance confirmation and describes the result it returns.
 * The command holds the balance as of a date, its status, method and receipt date, and the party's
 * own figure if one was given, and is sent through MediatR for a BalanceConfirmationDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.BalanceConfirmations;

/// <summary>
/// Optional trailing parameters default to null, so callers may omit the confirmer, note, party
/// balance and type, or voucher link.
/// </summary>
public record RecordBalanceConfirmationCommand(
    Guid        CompanyId,
    Guid        LedgerId,
    DateOnly    AsOfDate,
    decimal     Balance,
    BalanceType BalanceType,
    BalanceConfirmationStatus Status,
    string      Method,
    DateOnly    ReceivedOn,
    string?     ConfirmedBy = null,
    string?     Note        = null,
    decimal?    PartyBalance = null,
    BalanceType? PartyBalanceType = null,
    Guid?       VoucherId   = null
) : IRequest<BalanceConfirmationDto>, ICompanyScopedRequest;

/// <summary>
/// Repeats the command's data without CompanyId, adding Id, LedgerName and RecordedAtUtc.
/// </summary>
public record BalanceConfirmationDto(
    Guid        Id,
    Guid        LedgerId,
    string      LedgerName,
    Guid?       VoucherId,
    DateOnly    AsOfDate,
    decimal     Balance,
    BalanceType BalanceType,
    BalanceConfirmationStatus Status,
    decimal?    PartyBalance,
    BalanceType? PartyBalanceType,
    string      Method,
    string?     ConfirmedBy,
    DateOnly    ReceivedOn,
    string?     Note,
    DateTimeOffset RecordedAtUtc
);
