/*
 * Sales return outcome: voucher id, number, amount, settlement and full voucher DTO.
 */
using BranoRel.Application.Features.Vouchers.Dtos;

namespace BranoRel.Application.Features.Vouchers.Returns;

public sealed record SalesReturnResultDto(
    Guid VoucherId,
    string VoucherNumber,
    decimal Amount,
    SalesReturnSettlement Settlement,
    VoucherDto Voucher);
