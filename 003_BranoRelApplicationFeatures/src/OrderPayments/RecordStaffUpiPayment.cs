using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.OrderPayments;

/// <summary>
/// Staff confirms an order's UPI money has landed — the credit posts against the order's ledger.
/// `CompanyId` comes from the route — never trusted from a staff member's request body.
/// </summary>
public record RecordStaffUpiPaymentCommand(Guid CompanyId, Guid VoucherId, decimal Amount, string Utr) : IRequest<OrderPaymentSummaryDto>, ICompanyScopedRequest;

public class RecordStaffUpiPaymentCommandValidator : AbstractValidator<RecordStaffUpiPaymentCommand>
{
    public RecordStaffUpiPaymentCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.VoucherId).NotEmpty();
        RuleFor(x => x.Amount).GreaterThan(0m).WithMessage("Payment amount must be greater than zero.");
        UpiUtr.AddRule(RuleFor(x => x.Utr));
    }
}

public class RecordStaffUpiPaymentCommandHandler : IRequestHandler<RecordStaffUpiPaymentCommand, OrderPaymentSummaryDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ISender _sender;
    private readonly IDateTimeProvider _clock;

    public RecordStaffUpiPaymentCommandHandler(IApplicationDbContext db, ISender sender, IDateTimeProvider clock)
    {
        _db = db;
        _sender = sender;
        _clock = clock;
    }

    public async Task<OrderPaymentSummaryDto> Handle(RecordStaffUpiPaymentCommand request, CancellationToken ct)
    {
        var loaded = await OrderPaymentSummaryBuilder.LoadAsync(_db, request.CompanyId, request.VoucherId, ct);
        // Checked again inside RecordAsync, which returns the validated amount that is actually
        // recorded.
        OrderPaymentSummaryBuilder.ValidateAmount(loaded.Summary, request.Amount);

        // Assumes the loaded order has a party ledger; the null-forgiving operator throws if it
        // doesn't.
        var collectionsLedgerId = loaded.PartyLedgerId!.Value;
        return await UpiPaymentRecorder.RecordAsync(
            _db, _sender, _clock, loaded, collectionsLedgerId, request.Amount, request.Utr, "Staff", ct);
    }
}

/// <summary>
/// Shared validation for a contact-entered UPI reference (UTR): 6–35 letters/digits once normalised,
/// with spaces and hyphens allowed as separators.
/// </summary>
internal static class UpiUtr
{
    public const int MinLength = 6;
    public const int MaxLength = 35;

    /// <summary>
    /// Blank input only gets the NotEmpty message; the format rule passes it so two messages aren't
    /// shown for one problem.
    /// </summary>
    public static void AddRule<T>(IRuleBuilderInitial<T, string> rule) =>
        rule.NotEmpty().WithMessage("Enter the UPI reference (UTR) shown in your payment app.")
            .Must(u => string.IsNullOrWhiteSpace(u) || IsValid(u))
            .WithMessage($"The UPI reference must be {MinLength} to {MaxLength} letters or digits.");

    /// <summary>Uses the same normalisation as the order-payment posting.</summary>
    public static bool IsValid(string utr)
    {
        var normalised = OrderPaymentPosting.NormaliseReference(utr);
        // Length is measured after normalisation, but the character check runs on the raw input,
        // so only letters, digits, spaces and hyphens may appear before normalising.
        return normalised.Length >= MinLength && normalised.Length <= MaxLength && utr.All(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-');
    }
}

/// <summary>
/// Shared UPI recording: the amount check, the duplicate-UTR guard, the OrderPayment row, the POSTED receipt,
/// the MarkReceived stamp, and the reload of the summary. `recordedBy` is e.g. `"Staff"`.
/// </summary>
internal static class UpiPaymentRecorder
{
    public static async Task<OrderPaymentSummaryDto> RecordAsync(
        IApplicationDbContext db, ISender sender, IDateTimeProvider clock, LoadedOrderPayment loaded,
        Guid ledgerId, decimal requestedAmount, string? utr, string recordedBy, CancellationToken ct)
    {
        var summary = loaded.Summary;
        var amount = OrderPaymentSummaryBuilder.ValidateAmount(summary, requestedAmount);

        // Trimmed value is what gets stored, shown in remarks and passed to posting; a blank value
        // is rejected here because callers may skip the validator.
        var trimmedUtr = utr?.Trim();
        if (string.IsNullOrWhiteSpace(trimmedUtr))
            throw new ValidationAppException(new Dictionary<string, string[]>
                { ["Utr"] = new[] { "Enter the UPI reference (UTR) shown in your payment app." } });

        var key = OrderPaymentPosting.NormaliseReference(trimmedUtr);
        // A UTR already recorded against a received payment of this company is a duplicate.
        var duplicate = await db.OrderPayments.AsNoTracking()
            .Where(p => p.CompanyId == loaded.CompanyId
                && p.Reference != null
                && p.Status == OrderPaymentStatus.Received
                && p.ReconStatus != PaymentReconStatus.NotCredited)
            .Select(p => new { p.Reference })
            .ToListAsync(ct);
        // Comparison is on normalised references, so the same UTR typed with different separators
        // still counts as a duplicate. The filter runs in memory because normalisation can't be
        // translated to SQL.
        if (duplicate.Any(p => OrderPaymentPosting.NormaliseReference(p.Reference) == key))
            throw new ConflictException("This UPI reference has already been recorded against a payment.");

        var payment = new OrderPayment(loaded.CompanyId, summary.VoucherId, ledgerId, amount, OrderPaymentMethod.Upi, recordedBy);
        db.OrderPayments.Add(payment);
        // Saved before posting so the payment has an Id to pass to the receipt, and so a failed
        // posting still leaves a row that can be marked failed.
        await db.SaveChangesAsync(ct);

        try
        {
            var cashId = await OrderPaymentPosting.EnsureUpiCollectionsLedgerAsync(db, loaded.CompanyId, ct);
            var remarks = $"UPI payment received against order {summary.VoucherNumber} (UTR {trimmedUtr})";
            var receipt = await OrderPaymentPosting.PostReceiptAsync(
                db, sender, loaded.CompanyId, ledgerId, cashId, amount, clock.Today, remarks, trimmedUtr, payment.Id, ct);
            payment.MarkReceived(trimmedUtr, receipt.VoucherId, cashId, clock.UtcNow);
            await db.SaveChangesAsync(ct);
        }
        catch
        {
            // Any failure in ensuring the ledger, posting or stamping leaves the payment Failed
            // rather than pending.
            payment.MarkFailed();
            // Best-effort: the original failure is what surfaces.
            try { await db.SaveChangesAsync(CancellationToken.None); } catch { }
            throw;
        }

        // Reloaded so the returned summary reflects the newly received payment.
        var reloaded = await OrderPaymentSummaryBuilder.LoadAsync(db, loaded.CompanyId, summary.VoucherId, ct);
        return reloaded.Summary;
    }
}
