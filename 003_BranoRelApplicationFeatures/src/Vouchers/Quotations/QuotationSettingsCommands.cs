/*
 * Saves a company's quotation defaults by creating or updating its settings row. The validator
 * checks the validity days and text lengths first. The handler then makes sure any chosen bank
 * ledger belongs to the same company. It loads the company's settings row, or adds a new one, and
 * applies the values through its Update method. After saving, it returns a DTO read back from that
 * row.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Application.Features.Vouchers.Quotations;

public record SaveQuotationSettingsCommand(
    Guid CompanyId,
    SaveQuotationSettingsRequest Settings) : IRequest<QuotationSettingsDto>, ICompanyScopedRequest;

public class SaveQuotationSettingsCommandValidator : AbstractValidator<SaveQuotationSettingsCommand>
{
    public SaveQuotationSettingsCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.Settings).NotNull();

        // This guard stops the nested rules from reading through a null Settings; the NotNull rule
        // above reports that case instead.
        When(x => x.Settings is not null, () =>
        {
            RuleFor(x => x.Settings.DefaultValidityDays)
                .InclusiveBetween(0, 365)
                .WithMessage("Validity must be between 0 and 365 days.");

            RuleFor(x => x.Settings.DefaultSubject).MaximumLength(300);
            RuleFor(x => x.Settings.DefaultGreeting).MaximumLength(1500);
        });
    }
}

public class SaveQuotationSettingsCommandHandler : IRequestHandler<SaveQuotationSettingsCommand, QuotationSettingsDto>
{
    private readonly IApplicationDbContext _db;

    public SaveQuotationSettingsCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<QuotationSettingsDto> Handle(SaveQuotationSettingsCommand request, CancellationToken ct)
    {
        // A broken reference would silently clear on the invoice-entry page; reject it here so the
        // administrator corrects it instead of wondering why the field came up empty.
        if (request.Settings.DefaultBankLedgerId is { } bankId && bankId != Guid.Empty)
        {
            // The company filter means a ledger with this id in another company also counts as not
            // found.
            var belongs = await _db.Ledgers.AnyAsync(l => l.Id == bankId && l.CompanyId == request.CompanyId, ct);
            if (!belongs)
                throw new ValidationException("The bank account chosen was not found in this company.");
        }

        var row = await _db.QuotationSettings
            .FirstOrDefaultAsync(x => x.CompanyId == request.CompanyId, ct);

        // The first save for a company creates its row; later saves edit the same row in place.
        if (row is null)
        {
            row = new QuotationSettings(request.CompanyId);
            _db.QuotationSettings.Add(row);
        }

        var s = request.Settings;
        // A Guid.Empty bank id skips the ledger check above and still reaches Update as given.
        row.Update(s.DefaultValidityDays, s.DefaultSubject, s.DefaultGreeting, s.DefaultBankLedgerId);
        await _db.SaveChangesAsync(ct);

        // The values come from the row after Update, so the caller sees what was saved.
        return new QuotationSettingsDto(row.DefaultValidityDays, row.DefaultSubject, row.DefaultGreeting, row.DefaultBankLedgerId);
    }
}
