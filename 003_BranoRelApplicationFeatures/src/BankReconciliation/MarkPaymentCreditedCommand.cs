using MediatR;

using Microsoft.EntityFrameworkCore;

using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.BankReconciliation;

/// <summary>
/// The human-confirmed match: POST /api/bank-reconciliation/match. Confirms a
/// payment as credited, optionally against a bank statement line.
/// </summary>
public record MarkPaymentCreditedCommand(
    Guid CompanyId, Guid PaymentId, Guid? StatementLineId, Guid? BankLedgerId, string? Note) : IRequest, ICompanyScopedRequest;

/// <summary>
/// Back-office "confirm credited": loads the payment and the optional statement
/// line of the company and hands them to the reconciliation posting.
/// </summary>
public class MarkPaymentCreditedCommandHandler : IRequestHandler<MarkPaymentCreditedCommand>
{
    private readonly IApplicationDbContext _db;
    private readonly MediatR.ISender _sender;
    private readonly IDateTimeProvider _clock;
    private readonly ICurrentUserService _user;

    public MarkPaymentCreditedCommandHandler(
        IApplicationDbContext db, MediatR.ISender sender, IDateTimeProvider clock, ICurrentUserService user)
    {
        _db = db;
        _sender = sender;
        _clock = clock;
        _user = user;
    }

    public async Task Handle(MarkPaymentCreditedCommand request, CancellationToken ct)
    {
        // Filtering by company as well as id makes a payment of another company report as not
        // found rather than be confirmed.
        var payment = await _db.OrderPayments
            .FirstOrDefaultAsync(p => p.Id == request.PaymentId && p.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(OrderPayment), request.PaymentId);

        BranoRel.Domain.Entities.Accounting.BankStatementLine? statementLine = null;
        // Without a statement line id the payment is confirmed without a bank line; a given id
        // that is missing or belongs to another company throws not found.
        if (request.StatementLineId is { } lineId)
        {
            statementLine = await _db.BankStatementLines
                .FirstOrDefaultAsync(l => l.Id == lineId && l.CompanyId == request.CompanyId, ct)
                ?? throw new NotFoundException(nameof(Domain.Entities.Accounting.BankStatementLine), lineId);
        }

        // Both lookups run before posting, so a missing payment or line stops the request before
        // anything is posted.
        await ReconciliationPosting.ConfirmCreditedAsync(
            _db, _sender, _clock, payment, statementLine, request.BankLedgerId,
            _user.UserId, request.Note, ct);
    }
}
