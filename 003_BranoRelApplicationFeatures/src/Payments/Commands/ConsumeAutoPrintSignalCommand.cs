using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Payments.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Payments.Commands;

/// <summary>
/// Returns the next ready-to-print payment webhook signal for a voucher, if any,
/// and marks it consumed so it triggers a single auto-print. Designed
/// for a polling loop: cheap when idle, fires once on
/// a fresh capture.
/// </summary>
public record ConsumeAutoPrintSignalCommand(Guid CompanyId, Guid VoucherId)
    : IRequest<AutoPrintSignalDto>, ICompanyScopedRequest;

public class ConsumeAutoPrintSignalCommandHandler
    : IRequestHandler<ConsumeAutoPrintSignalCommand, AutoPrintSignalDto>
{
    private readonly IApplicationDbContext _db;

    public ConsumeAutoPrintSignalCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<AutoPrintSignalDto> Handle(
        ConsumeAutoPrintSignalCommand request,
        CancellationToken cancellationToken)
    {
        // Newest unconsumed approved event wins; older approved ones stay unconsumed and are
        // returned by later polls one at a time.
        var pending = await _db.PaymentWebhookEvents
            .Where(e => e.CompanyId == request.CompanyId
                     && e.VoucherId == request.VoucherId
                     && e.Status == "Approved"
                     && e.ConsumedAtUtc == null)
            .OrderByDescending(e => e.CreatedAtUtc)
            .FirstOrDefaultAsync(cancellationToken);

        // The idle path writes nothing, keeping frequent polls cheap.
        if (pending == null)
        {
            return new AutoPrintSignalDto(false, null, null);
        }

        // Consuming before returning makes the signal fire once; two concurrent polls can both
        // read the same row before either saves.
        pending.MarkConsumed();
        await _db.SaveChangesAsync(cancellationToken);

        return new AutoPrintSignalDto(true, pending.GatewayPaymentId, pending.CreatedAtUtc);
    }
}
