/*
 * Declares the input records for voucher posting lines and their bill-wise allocations.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Commands;

/// <summary>
/// One bill allocation; DueDate is optional.
/// </summary>
public record BillAllocationInput(
    BillRefType RefType,
    string BillReference,
    decimal Amount,
    DateOnly? DueDate = null);

/// <summary>
/// One ledger posting: Side is its balance type, and the cost centre and allocations are optional.
/// </summary>
public record VoucherLineInput(Guid LedgerId, BalanceType Side, decimal Amount, string? Narration, Guid? CostCentreId = null,
    List<BillAllocationInput>? BillAllocations = null);
