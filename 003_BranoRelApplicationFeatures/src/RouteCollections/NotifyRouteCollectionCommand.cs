/*
 * Sends SMS or WhatsApp messages to the customers on one route collection and records which of
 * them were sent. The validator accepts only "sms" or "whatsapp" as the channel, ignoring case and
 * surrounding spaces. The handler loads the collection within the requesting company and refuses
 * cancelled ones. It then builds a message for each line and dispatches it through the mediator as
 * an SMS or WhatsApp command, stamping the line's sent time on success. It returns one result per
 * line handled and writes all updated lines back as JSON with a single save at the end.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Notifications.Commands;

using FluentValidation;
using Microsoft.EntityFrameworkCore;
using MediatR;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
namespace BranoRel.Application.Features.RouteCollections;

public record NotifyRouteCollectionCommand(Guid CompanyId, Guid Id, NotifyRouteCollectionRequest Request)
    : IRequest<IReadOnlyList<RouteCollectionNotifyResultDto>>, ICompanyScopedRequest;

public class NotifyRouteCollectionCommandValidator : AbstractValidator<NotifyRouteCollectionCommand>
{
    public NotifyRouteCollectionCommandValidator()
    {
        // A null channel fails this rule, because c?.Trim() yields null, which matches neither
        // value.
        RuleFor(x => x.Request.Channel)
            .Must(c => c?.Trim().ToLowerInvariant() is "sms" or "whatsapp")
            .WithMessage("Choose SMS or WhatsApp.");
    }
}

public class NotifyRouteCollectionCommandHandler
    : IRequestHandler<NotifyRouteCollectionCommand, IReadOnlyList<RouteCollectionNotifyResultDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly ISender _sender;

    public NotifyRouteCollectionCommandHandler(IApplicationDbContext db, ISender sender)
    {
        _db = db;
        _sender = sender;
    }

    public async Task<IReadOnlyList<RouteCollectionNotifyResultDto>> Handle(NotifyRouteCollectionCommand request, CancellationToken ct)
    {
        // Filtering on both Id and CompanyId means an Id from another company gives NotFound, not
        // its data.
        var rc = await _db.RouteCollections
            .FirstOrDefaultAsync(x => x.Id == request.Id && x.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException("Line receipt", request.Id);

        if (rc.Status == RouteCollectionStatus.Cancelled)
            throw new ConflictException("This line receipt is cancelled - no messages are sent for it.");

        var companyName = await _db.Companies.AsNoTracking()
            .Where(x => x.Id == request.CompanyId).Select(x => x.Name).FirstOrDefaultAsync(ct) ?? string.Empty;

        // A null or empty LedgerIds list notifies every line; with ledger ids [A] and lines A and
        // B, only A is handled.
        var scope = request.Request.LedgerIds is { Count: > 0 } ? request.Request.LedgerIds.ToHashSet() : null;
        var isWhatsApp = request.Request.Channel.Trim().Equals("whatsapp", StringComparison.OrdinalIgnoreCase);

        // The loop is index-based so a successful line can be replaced at its own position, since
        // `with` makes a modified copy.
        var lines = RouteCollectionData.Lines(rc.LinesJson);
        var results = new List<RouteCollectionNotifyResultDto>();

        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            if (scope != null && !scope.Contains(line.LedgerId)) continue;

            // Each allocation's reference falls back from InvoiceNumber to BillReference, and the
            // voucher number falls back to the collection Number. The message text is returned in
            // the result even when nothing is sent.
            var message = RouteCollectionRules.Message(
                companyName, line.Name ?? string.Empty, line.Amount, rc.CollectionDate,
                rc.ReceiptVoucherNumber ?? rc.Number, line.Allocations.Select(a => a.InvoiceNumber ?? a.BillReference).ToList(),
                line.BalanceAfter, rc.CollectorName);

            // A line with no usable phone is reported as failed with a null phone and makes no
            // send call.
            if (string.IsNullOrWhiteSpace(line.Phone))
            {
                results.Add(new RouteCollectionNotifyResultDto(line.LedgerId, line.Name, null, false,
                    "No phone number on the customer's ledger.", message));
                continue;
            }

            bool ok;
            string? error;
            if (isWhatsApp)
            {
                var r = await _sender.Send(new SendWhatsAppMessageCommand(
                    request.CompanyId, line.Phone, message, rc.ReceiptVoucherId, line.LedgerId), ct);
                ok = r.Success;
                error = r.ErrorMessage;
            }
            else
            {
                var r = await _sender.Send(new SendSmsMessageCommand(
                    request.CompanyId, line.Phone, message, rc.ReceiptVoucherId, line.LedgerId), ct);
                ok = r.Success;
                error = r.ErrorMessage;
            }

            // Only a successful send stamps the channel's time; a failure leaves any earlier stamp
            // as it was.
            if (ok)
            {
                lines[i] = isWhatsApp
                    ? line with { WhatsAppSentAtUtc = DateTimeOffset.UtcNow }
                    : line with { SmsSentAtUtc = DateTimeOffset.UtcNow };
            }
            results.Add(new RouteCollectionNotifyResultDto(line.LedgerId, line.Name, line.Phone, ok,
                ok ? null : (error ?? "Not sent."), message));
        }

        // One save after the loop persists every stamp from this call together.
        rc.UpdateLinesJson(RouteCollectionData.ToJson(lines));
        await _db.SaveChangesAsync(ct);

        return results;
    }
}
