/*
 * Describes a service bill as a numbered, dated customer voucher with stock item lines.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Service;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.ServiceDesk;

public sealed record ServiceBillItemDto(Guid StockItemId, string Name,
    decimal Quantity, decimal Rate);

/// <summary>
/// The customer phone and party ledger are nullable, so a bill may lack them.
/// </summary>
public sealed record ServiceBillDto(Guid VoucherId, string Number, DateOnly Date,
    string CustomerName, string? CustomerPhone, Guid? PartyLedgerId,
    IReadOnlyList<ServiceBillItemDto> Items);
