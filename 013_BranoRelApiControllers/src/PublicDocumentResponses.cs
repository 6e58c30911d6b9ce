using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Vouchers.Dtos;

namespace BranoRel.Api.Controllers;

// The answers of PublicDocumentsController. The first three were declared beside PublicInvoiceController,
// which is left out of the build (its route api/public/invoices/{id} is PublicDocumentsController's), and
// stand here as written there.

public record PublicCompanyDto(
    Guid Id,
    string Name,
    string? MailingName,
    string? Address,
    string? State,
    string? Country,
    string? PinCode,
    string? PhoneNumber,
    string? Email,
    string? Gstin,
    string? Pan,
    string? BankName,
    string? BankAccountNumber,
    string? BankIfsc,
    string? BankBranch,
    string? UpiId,
    string? UpiPayeeName,
    string? LogoPath,
    string? SalesPrintProfile,
    string? PosPrintProfile
);

public record PublicLedgerDto(
    Guid Id,
    string Name,
    string? Address,
    string? State,
    string? Gstin,
    string? Pan,
    string? PhoneNumber,
    string? Email,
    string? PinCode
);

public record PublicInvoiceResponse(
    VoucherDto Voucher,
    PublicCompanyDto Company,
    PublicLedgerDto? PartyLedger,
    PublicLedgerDto? BankLedger
);

/// <summary>A party's statement for a public link: the statement, who sends it, whose it is, and the window.</summary>
public record PublicStatementResponse(
    LedgerStatementDto Statement,
    PublicCompanyDto Company,
    PublicLedgerDto Ledger,
    DateOnly FromDate,
    DateOnly ToDate
);
