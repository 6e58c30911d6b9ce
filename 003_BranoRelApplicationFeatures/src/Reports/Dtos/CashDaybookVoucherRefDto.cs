using System;

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// One voucher leg of the Cash Daybook: the voucher's identity, its printed number,
/// its category, amount, date and particulars.
/// </summary>
public record CashDaybookVoucherRefDto(
    Guid VoucherId,
    string VoucherNumber,
    string VoucherCategory,
    decimal Amount,
    DateOnly Date,
    string Particulars);
