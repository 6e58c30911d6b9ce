using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BalanceConfirmations;

/// <summary>
/// Files a confirmation as it comes back. A confirmation is not something the system works out —
/// the party sent it, or said it, and someone typed it in. So the question is never "is this right"
/// but "is this accurate". The one thing the model does hold the recorder to: when the party says
/// the balance differs, the party's own figure must be given.
/// </summary>
public class RecordBalanceConfirmationCommandValidator : AbstractValidator<RecordBalanceConfirmationCommand>
{
    /// <summary>The ways a confirmation comes back, left as a suggestion because real ones are not neat.</summary>
    public static readonly string[] Methods =
        { "Signed copy", "WhatsApp reply", "SMS reply", "E-mail", "Phone call", "Other" };

    public RecordBalanceConfirmationCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.LedgerId).NotEmpty().WithMessage("Choose the party.");

        // Direction is carried by the Dr/Cr type, so the amount itself is never negative.
        RuleFor(x => x.Balance).GreaterThanOrEqualTo(0).WithMessage("The balance cannot be negative (choose Dr or Cr instead).");
        RuleFor(x => x.Method).NotEmpty().MaximumLength(40).WithMessage("Say how the confirmation came back.");
        RuleFor(x => x.ConfirmedBy).MaximumLength(150);
        RuleFor(x => x.Note).MaximumLength(500);

        // A confirmation cannot come back before the date of the balance it is confirming.
        RuleFor(x => x.ReceivedOn).GreaterThanOrEqualTo(x => x.AsOfDate)
            .WithMessage("The confirmation cannot be received before the date of the balance.");

        // "Differs" without a figure from the books is just a complaint. Insist on both sides.
        RuleFor(x => x.PartyBalance).NotNull().GreaterThanOrEqualTo(0)
            .When(x => x.Status == BalanceConfirmationStatus.Disputed)
            .WithMessage("Enter the balance the party's books show.");

        // The limit is tomorrow rather than today, so a date one day past the server's local date
        // still passes.
        RuleFor(x => x.ReceivedOn).LessThanOrEqualTo(_ => DateOnly.FromDateTime(DateTime.Today.AddDays(1)))
            .WithMessage("The date received cannot be in the future.");
    }
}

public class RecordBalanceConfirmationCommandHandler
    : IRequestHandler<RecordBalanceConfirmationCommand, BalanceConfirmationDto>
{
    private readonly IApplicationDbContext _db;

    public RecordBalanceConfirmationCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<BalanceConfirmationDto> Handle(RecordBalanceConfirmationCommand r, CancellationToken ct)
    {
        // Filtering on both id and company means a ledger from another company reads as not found
        // rather than as a mismatch.
        var ledger = await _db.Ledgers.AsNoTracking()
            .Where(l => l.Id == r.LedgerId && l.CompanyId == r.CompanyId)
            .Select(l => new { l.Id, l.Name })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException("Ledger", r.LedgerId);

        // The voucher the confirmation is about must belong to the same company as the ledger, or
        // the confirmation would point at someone else's books.
        if (r.VoucherId is { } voucherId && voucherId != Guid.Empty)
        {
            // Only a non-empty voucher id is checked; null and an empty Guid both skip the lookup
            // and are stored as given.
            var exists = await _db.Vouchers.AnyAsync(v => v.Id == voucherId && v.CompanyId == r.CompanyId, ct);
            if (!exists) throw new NotFoundException("Voucher", voucherId);
        }

        // The entity is built only after both ownership checks pass, so nothing is added when
        // either lookup throws.
        var entity = new BalanceConfirmation(
            r.CompanyId, r.LedgerId, r.VoucherId, r.AsOfDate, r.Balance, r.BalanceType,
            r.Status, r.PartyBalance, r.PartyBalanceType, r.Method, r.ConfirmedBy, r.ReceivedOn, r.Note);

        _db.BalanceConfirmations.Add(entity);
        await _db.SaveChangesAsync(ct);

        // The name comes from the earlier lookup, which saves a second query after saving.
        return BalanceConfirmationMap.ToDto(entity, ledger.Name);
    }
}
