/*
 * Cancels one route collection ("line receipt") for a company. If the collection has a linked
 * receipt voucher that is not already cancelled, it also cancels that voucher by sending a
 * separate command through the mediator. The entity decides whether cancelling is allowed, and its
 * refusal surfaces as a conflict. Changes are saved only after the entity and voucher steps have
 * both run, and the result uses the same DTO mapping as the detail query.
 */
using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Commands;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.RouteCollections;

/// <summary>
/// Cancels a route collection, giving a reason.
/// </summary>
public record CancelRouteCollectionCommand(Guid CompanyId, Guid Id, string Reason) : IRequest<RouteCollectionDto>,
                                                                                     ICompanyScopedRequest;

public class CancelRouteCollectionCommandValidator : AbstractValidator<CancelRouteCollectionCommand>
{
    public CancelRouteCollectionCommandValidator()
    {
        RuleFor(x => x.Reason).NotEmpty().WithMessage("Enter why the line receipt is cancelled.").MaximumLength(500);
    }
}

public class CancelRouteCollectionCommandHandler : IRequestHandler<CancelRouteCollectionCommand, RouteCollectionDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ISender _sender;

    public CancelRouteCollectionCommandHandler(IApplicationDbContext db, ISender sender) { _db = db; _sender = sender; }

    public async Task<RouteCollectionDto> Handle(CancelRouteCollectionCommand request, CancellationToken ct)
    {
        // The collection is loaded with tracking so that SaveChangesAsync below persists the
        // Cancel call. A collection that belongs to another company is reported as not found.
        var rc = await _db.RouteCollections
            .FirstOrDefaultAsync(x => x.Id == request.Id && x.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException("Line receipt", request.Id);

        try
        {
            // This runs before the voucher step, so a refused cancel leaves the voucher untouched.
            rc.Cancel(request.Reason);
        }
        catch (InvalidOperationException ex)
        {
            throw new ConflictException(ex.Message);
        }

        if (rc.ReceiptVoucherId is { } vid)
        {
            // Only the status is read. A missing voucher row gives null, and the voucher step is
            // then skipped.
            var status = await _db.Vouchers.AsNoTracking()
                .Where(v => v.Id == vid)
                .Select(v => (VoucherStatus?)v.Status)
                .FirstOrDefaultAsync(ct);

            if (status.HasValue && status.Value != VoucherStatus.Cancelled)
            {
                // The voucher's reason names the collection number and the trimmed user reason.
                await _sender.Send(new CancelVoucherCommand(
                    request.CompanyId,
                    vid,
                    $"Line receipt {rc.Number} cancelled: {request.Reason.Trim()}"), ct);
            }
        }

        await _db.SaveChangesAsync(ct);

        var cashLedgerName = await _db.Ledgers.AsNoTracking()
            .Where(l => l.Id == rc.CashLedgerId)
            .Select(l => l.Name)
            .FirstOrDefaultAsync(ct);

        return RouteCollectionData.ToDto(rc, cashLedgerName);
    }
}
