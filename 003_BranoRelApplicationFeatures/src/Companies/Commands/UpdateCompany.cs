/*
 * Validates and applies a full company settings update. The validator checks the id and name. The
 * handler then loads the company, pushes the request's fields through the entity's profile,
 * statutory, feature, compliance, filing, printing, integration, sale, invoice and cash-shift
 * methods, and saves once. It returns the mapped DTO after passing it through WithMaskedSecrets.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Mappings;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
namespace BranoRel.Application.Features.Companies.Commands;
public class UpdateCompanyCommandValidator : AbstractValidator<UpdateCompanyCommand>
{
    public UpdateCompanyCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        // Only the company id and name are validated here. The name must be non-empty and at most
        // 300 characters.
        RuleFor(x => x.Name).NotEmpty().MaximumLength(300);
    }
}
public class UpdateCompanyCommandHandler : IRequestHandler<UpdateCompanyCommand, CompanyDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICompanyMapper _mapper;
    public UpdateCompanyCommandHandler(IApplicationDbContext db, ICompanyMapper mapper) { _db = db; _mapper = mapper; }
    public async Task<CompanyDto> Handle(UpdateCompanyCommand request, CancellationToken cancellationToken)
    {
        // When no company has the id, NotFoundException is thrown before any setter runs, so
        // nothing is changed or saved.
        var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException("Company", request.CompanyId);

        company.UpdateProfile(request.Name, request.MailingName, request.Address, request.State, request.Country, request.PinCode, request.PhoneNumber, request.Email);
        company.UpdateStatutoryDetails(request.Gstin, request.Pan, request.Tan, request.Cin);
        company.ConfigureFeatures(request.IsGstEnabled, request.IsTdsEnabled, request.IsTcsEnabled, request.IsPayrollEnabled, request.IsCostCentresEnabled, request.IsBatchTrackingEnabled, request.IsMultiCurrencyEnabled);
        company.ConfigureCompliance(request.GstFilingFrequency, request.IsEInvoiceApplicable, request.IsEWayBillApplicable, request.GspProviderName, request.GspApiKey);
        // GspApiKey is passed here as well as to ConfigureCompliance above, so both calls receive
        // the same key.
        company.ConfigureGstFiling(request.GstFilingEnvironment, request.GspApiKey, request.GspApiSecret, request.EInvoiceUsername, request.EInvoicePassword, request.EWayBillUsername, request.EWayBillPassword, request.GstrPortalUsername);
        company.ConfigurePrinting(request.BankName, request.BankAccountNumber, request.BankIfsc, request.BankBranch,
            request.UpiId, request.UpiPayeeName, request.PosPrintProfile, request.SalesPrintProfile);
        company.ConfigureIntegrations(
            request.SmsProviderName, request.SmsApiKey, request.SmsSenderId,
            request.WhatsappProviderName, request.WhatsappApiKey, request.WhatsappPhoneNumberId, request.WhatsappNotificationsEnabled,
            request.PaymentGatewayProviderName, request.PaymentGatewayKeyId, request.PaymentGatewayKeySecret,
            request.PaymentGatewayWebhookSecret, request.AutoPrintOnPaymentApproval);
        company.ConfigureSaleRestrictions(request.RestrictSaleBelowDpPrice, request.RestrictSaleOnInsufficientStock);
        company.ConfigureInvoiceComplianceSettings(request.EWayBillThreshold, request.RequireDispatchDetailsBeforeSave);
        company.ConfigureCashShiftSettings(
            request.EnableCashierShiftAndDayClose,
            request.RequireOpeningFloat,
            request.RequireBlindCountOnShiftClose,
            request.AllowBillingOnlyInOpenShift,
            request.DefaultOpeningFloat,
            request.MaxAllowedCashDifference);

        // Financial year dates change only when both values are supplied. If either is null, the
        // company's existing dates are left as they are.
        if (request.BooksBeginningFrom.HasValue && request.CurrentFinancialYearFrom.HasValue)
            company.UpdateFinancialYearDates(request.BooksBeginningFrom.Value, request.CurrentFinancialYearFrom.Value);

        // The active state is set on every update. For example, IsActive false deactivates the
        // company even if the other fields are unchanged.
        if (request.IsActive) company.Activate(); else company.Deactivate();

        // All changes made by the calls above are persisted together by this one save.
        await _db.SaveChangesAsync(cancellationToken);
        // The response is built from the updated entity. Which fields get masked is decided by
        // WithMaskedSecrets.
        return _mapper.ToDto(company).WithMaskedSecrets();
    }
}
