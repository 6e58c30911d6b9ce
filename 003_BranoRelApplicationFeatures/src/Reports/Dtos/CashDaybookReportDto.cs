namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>Party-wise sales breakdown with cash/credit split.</summary>
public record CashDaybookPartySalesDto(
    Guid?         PartyId,
    string        PartyName,
    decimal       TotalAmount,
    decimal       CashAmount,
    decimal       CreditAmount,
    int           VoucherCount,
    List<CashDaybookVoucherRefDto> Vouchers,
    List<CashDaybookVoucherRefDto>? CashVouchers = null);

/// <summary>Mode-wise payment breakdown.</summary>
public record CashDaybookPaymentModeDto(
    string  Mode,
    int     VoucherCount,
    decimal Amount,
    List<CashDaybookVoucherRefDto> Vouchers);

/// <summary>Party-wise receipt breakdown.</summary>
public record CashDaybookPartyReceiptDto(
    Guid?         PartyId,
    string        PartyName,
    decimal       Amount,
    int           VoucherCount,
    List<CashDaybookVoucherRefDto> Vouchers);

/// <summary>Bank deposit breakdown — grouped by bank ledger.</summary>
public record CashDaybookBankDepositDto(
    Guid        BankLedgerId,
    string      BankName,
    decimal     Amount,
    int         VoucherCount,
    List<CashDaybookVoucherRefDto> Vouchers);

/// <summary>Expense head breakdown — grouped by ledger.</summary>
public record CashDaybookExpenseHeadDto(
    Guid        LedgerId,
    string      LedgerName,
    string      GroupName,
    decimal     Amount,
    int         VoucherCount,
    List<CashDaybookVoucherRefDto> Vouchers);
