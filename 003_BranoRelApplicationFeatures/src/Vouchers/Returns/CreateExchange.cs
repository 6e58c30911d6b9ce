using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.Vouchers.Returns;

/// <summary>
/// One line of an exchange - a piece of stock with its quantity and rate.
/// </summary>
public sealed record ExchangeItemInput(
    Guid? StockItemId,
    string Description,
    decimal Quantity,
    decimal Rate);

/// <summary>
/// An exchange: goods a customer brings back are returned to stock and other
/// goods are sold to them.
/// </summary>
public sealed record CreateExchangeCommand(
    Guid CompanyId,
    DateOnly VoucherDate,
    IReadOnlyList<ExchangeItemInput> Items,
    Guid IdempotencyKey,
    Guid? PartyLedgerId = null,
    string? CustomerName = null,
    string? CustomerPhone = null,
    string? Narration = null,
    Guid? VoucherTypeId = null) : IRequest<CreditReferenceDto>, ICompanyScopedRequest;
