/*
 * Validates and stores the quotation details attached to a Sales Order voucher. The validator
 * checks the ids, text lengths, the global margin and every line. The handler loads the voucher
 * and rejects it unless it is a Sales Order that has not been converted to an invoice and is not
 * cancelled. It then prices each line through QuotationMath, and creates or updates the voucher's
 * VoucherQuotation according to IsNew. Lines and hidden columns are stored in serialised form, and
 * the reply is built from the same voucher and quotation objects.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Vouchers.Quotations;

/// <summary>
/// Save a quotation's details;
/// <paramref name="IsNew"/> marks the first save of a fresh draft.
/// </summary>
public record SaveQuotationDetailsCommand(
    Guid CompanyId,
    Guid VoucherId,
    SaveQuotationDetailsRequest Details,
    bool IsNew = false) : IRequest<QuotationDetailsDto>, ICompanyScopedRequest;

public class SaveQuotationDetailsCommandValidator : AbstractValidator<SaveQuotationDetailsCommand>
{
    public SaveQuotationDetailsCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.VoucherId).NotEmpty();
        RuleFor(x => x.Details).NotNull();

        // The Details rules sit inside this When so that a null Details fails only the NotNull
        // rule above, and no rule dereferences it.
        When(x => x.Details is not null, () =>
        {
            RuleFor(x => x.Details.GlobalMarginPercent)
                .Must(QuotationMath.IsValidMargin)
                .WithMessage($"Margin must be between {-100m:0}% and {10000m:0}%.");

            RuleFor(x => x.Details.TermsAndConditions).MaximumLength(4000);
            RuleFor(x => x.Details.BankDetails).MaximumLength(2000);
            RuleFor(x => x.Details.Subject).MaximumLength(300);
            RuleFor(x => x.Details.Greeting).MaximumLength(1500);

            RuleFor(x => x.Details.Lines)
                .NotEmpty()
                .WithMessage("A quotation needs at least one item.");

            RuleForEach(x => x.Details.Lines).ChildRules(line =>
            {
                line.RuleFor(l => l.StockItemId).NotEmpty();
                line.RuleFor(l => l.Quantity).GreaterThan(0).WithMessage("Quantity must be greater than zero.");
                line.RuleFor(l => l.DpPrice).GreaterThanOrEqualTo(0).WithMessage("DP price cannot be negative.");

                // A missing GST rate passes. A given rate must lie between 0 and 100 inclusive, so
                // 0 and 100 are both accepted.
                line.RuleFor(l => l.GstRatePercent)
                    .Must(g => !g.HasValue || (g.Value >= 0 && g.Value <= 100))
                    .WithMessage("GST rate must be between 0% and 100%.");

                line.RuleFor(l => l.MarginPercent)
                    .Must(m => !m.HasValue || QuotationMath.IsValidMargin(m.Value))
                    .WithMessage($"Margin must be between {-100m:0}% and {10000m:0}%.");
            });
        });
    }
}

public class SaveQuotationDetailsCommandHandler : IRequestHandler<SaveQuotationDetailsCommand, QuotationDetailsDto>
{
    private readonly IApplicationDbContext _db;

    public SaveQuotationDetailsCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<QuotationDetailsDto> Handle(SaveQuotationDetailsCommand request, CancellationToken ct)
    {
        // Item lines and the voucher type are loaded here because the category check below needs
        // the type, and the final DTO is built from this voucher.
        var voucher = await _db.Vouchers
                           .Include(v => v.VoucherType)
                           .Include(v => v.ItemLines)
                           .FirstOrDefaultAsync(v => v.Id == request.VoucherId && v.CompanyId == request.CompanyId, ct)
                       ?? throw new NotFoundException(nameof(Voucher), request.VoucherId);

        // A voucher whose type failed to load compares as not a Sales Order, so it is rejected as
        // well.
        if (voucher.VoucherType?.Category != VoucherCategory.SalesOrder)
            throw new FluentValidation.ValidationException("Quotation details can only be saved against a Sales Order.");

        if (voucher.ConvertedToInvoiceVoucherId.HasValue)
            throw new ConflictException("This quotation has already been converted to a Sales invoice and can no longer be changed.");

        if (voucher.Status is VoucherStatus.Cancelled)
            throw new ConflictException("This quotation is cancelled and can no longer be changed.");

        var d = request.Details;

        // Lines are priced before the existing quotation is looked up. A line without
        // OriginalDpPrice uses its current DpPrice as the original. Each line gets its own margin
        // and the global margin, so QuotationMath can choose between them.
        var priced = d.Lines.Select(l => QuotationMath.PriceLine(
            l.StockItemId,
            l.Quantity,
            l.DpPrice,
            l.OriginalDpPrice ?? l.DpPrice,
            l.MarginPercent,
            d.GlobalMarginPercent,
            l.ItemName,
            l.UnitSymbol,
            l.HsnCode,
            l.GstRatePercent)).ToList();

        var existing = await _db.VoucherQuotations
            .FirstOrDefaultAsync(q => q.VoucherId == request.VoucherId && q.CompanyId == request.CompanyId, ct);

        // IsNew must agree with what is stored. A first save onto a voucher that already has
        // details is a conflict. An update with nothing stored is reported as not found. Only
        // IsNew with no existing row reaches the creation branch below.
        if (request.IsNew && existing is not null)
            throw new ConflictException("This Sales Order already has quotation details - save the changes to the existing quotation instead.");

        if (!request.IsNew && existing is null)
            throw new NotFoundException(nameof(VoucherQuotation), request.VoucherId);

        if (existing is null)
        {
            existing = new VoucherQuotation(request.CompanyId, request.VoucherId);
            _db.VoucherQuotations.Add(existing);
        }

        // The same Update call serves both the new and the existing row, so the two cases store
        // identical fields.
        existing.Update(d.GlobalMarginPercent, d.ValidUntil, d.DocumentTitle, d.PrintMode,
            d.TermsAndConditions, d.BankDetails, QuotationMath.SerialiseHiddenColumns(d.HiddenColumns),
            QuotationMath.SerialiseLines(priced), d.Subject, d.Greeting);

        await _db.SaveChangesAsync(ct);

        // The DTO reuses the already loaded voucher and the saved quotation instead of reading
        // them back from the database.
        return GetQuotationDetailsQueryHandler.ToDto(voucher, existing);
    }
}
