/*
 * Handles the auto-match request by forwarding the company, the optional bank ledger and the
 * current user's id to ReconciliationPosting.AutoMatchAsync and returning its integer result
 * unchanged; the handler holds no state beyond its injected services.
 */
using MediatR;

using BranoRel.Application.Common.Interfaces;

namespace BranoRel.Application.Features.BankReconciliation;

/// <summary>
/// POST /api/bank-reconciliation/auto-match. Runs the automatic reconciliation
/// pass for the company and returns the number of matches posted.
/// </summary>
public record AutoMatchPaymentsCommand(Guid CompanyId, Guid? BankLedgerId) : IRequest<int>, ICompanyScopedRequest;

public class AutoMatchPaymentsCommandHandler : IRequestHandler<AutoMatchPaymentsCommand, int>
{
    private readonly IApplicationDbContext _db;
    private readonly MediatR.ISender _sender;
    private readonly IDateTimeProvider _clock;
    private readonly ICurrentUserService _user;

    public AutoMatchPaymentsCommandHandler(
        IApplicationDbContext db, MediatR.ISender sender, IDateTimeProvider clock, ICurrentUserService user)
    {
        _db = db;
        _sender = sender;
        _clock = clock;
        _user = user;
    }

    /// <summary>
    /// A null BankLedgerId is passed through as is, and the user id comes from the injected user
    /// service, not from the request.
    /// </summary>
    public Task<int> Handle(AutoMatchPaymentsCommand request, CancellationToken ct) =>
        ReconciliationPosting.AutoMatchAsync(
            _db, _sender, _clock, request.CompanyId, request.BankLedgerId, _user.UserId, ct);
}
