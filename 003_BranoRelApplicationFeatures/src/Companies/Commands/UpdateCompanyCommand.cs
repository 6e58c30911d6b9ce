/*
 * Carries every editable setting of one company, picked out by CompanyId, as a single immutable
 * MediatR request whose handler answers with a CompanyDto. It bundles contact and tax registration
 * details, feature switches, GST, SMS, WhatsApp and payment-gateway provider credentials, bank and
 * print profiles, financial-year dates and cashier shift rules, so one call replaces the whole
 * company profile at once.
 */
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using MediatR;

namespace BranoRel.Application.Features.Companies.Commands;

/// <summary>
/// Parameters with defaults must come last in a positional record, so a caller that omits them gets
/// no financial-year dates, a 50000 e-way bill threshold, RequireOpeningFloat true, the other four
/// switches false, and zero for DefaultOpeningFloat and MaxAllowedCashDifference. Non-nullable
/// strings and earlier booleans have no default and must be passed; nullable strings may be null.
/// </summary>
public record UpdateCompanyCommand(
    Guid CompanyId,
    string Name,
    string MailingName,
    string Address,
    string State,
    string Country,
    string PinCode,
    string PhoneNumber,
    string Email,
    string Gstin,
    string Pan,
    string Tan,
    string Cin,
    bool IsGstEnabled,
    bool IsTdsEnabled,
    bool IsTcsEnabled,
    bool IsPayrollEnabled,
    bool IsCostCentresEnabled,
    bool IsBatchTrackingEnabled,
    bool IsMultiCurrencyEnabled,
    bool IsActive,
    string? GstFilingFrequency,
    bool IsEInvoiceApplicable,
    bool IsEWayBillApplicable,
    // Per-entity GSP profile.
    string? GspProviderName,
    string? GspApiKey,
    GstFilingEnvironment GstFilingEnvironment,
    string? GspApiSecret,
    string? EInvoiceUsername,
    string? EInvoicePassword,
    string? EWayBillUsername,
    string? EWayBillPassword,
    string? GstrPortalUsername,
    // Per-entity bank / UPI / print profile.
    string? BankName,
    string? BankAccountNumber,
    string? BankIfsc,
    string? BankBranch,
    string? UpiId,
    string? UpiPayeeName,
    string? PosPrintProfile,
    string? SalesPrintProfile,
    // Per-entity SMS / WhatsApp provider fields.
    string? SmsProviderName,
    string? SmsApiKey,
    string? SmsSenderId,
    string? WhatsappProviderName,
    string? WhatsappApiKey,
    string? WhatsappPhoneNumberId,
    bool WhatsappNotificationsEnabled,
    // Per-entity payment-gateway provider.
    string? PaymentGatewayProviderName,
    string? PaymentGatewayKeyId,
    string? PaymentGatewayKeySecret,
    string? PaymentGatewayWebhookSecret,
    bool AutoPrintOnPaymentApproval,
    bool RestrictSaleBelowDpPrice,
    bool RestrictSaleOnInsufficientStock,
    // Financial-year boundaries.
    DateOnly? BooksBeginningFrom = null,
    DateOnly? CurrentFinancialYearFrom = null,
    // E-Waybill threshold (default 50,000), dispatch details gate, cashier shift + day-close
    // settings (default OFF).
    decimal EWayBillThreshold = 50000m,
    bool RequireDispatchDetailsBeforeSave = false,
    bool EnableCashierShiftAndDayClose = false,
    bool RequireOpeningFloat = true,
    bool RequireBlindCountOnShiftClose = false,
    bool AllowBillingOnlyInOpenShift = false,
    decimal DefaultOpeningFloat = 0m,
    decimal MaxAllowedCashDifference = 0m)
    : IRequest<CompanyDto>, ICompanyScopedRequest;
