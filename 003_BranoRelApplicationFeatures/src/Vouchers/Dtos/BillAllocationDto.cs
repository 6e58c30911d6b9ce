/*
 * Immutable record carrying one bill allocation: its reference, amount, optional due date and
 * settled flag.
 */
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Vouchers.Dtos;

public record BillAllocationDto(
    Guid Id,
    BillRefType RefType,
    string BillReference,
    decimal Amount,
    DateOnly? DueDate,
    bool IsSettled);
