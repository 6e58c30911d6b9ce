/*
 * Validates and sends a batch of outstanding-payment reminders. The handler reruns the preview
 * query with the request's filter, then walks the distinct requested ledger ids. It sends each
 * party's computed message through the SMS or WhatsApp command and records one result per id. Once
 * a send error counts as a setup problem, every later party still in the preview is skipped with
 * that error. The totals are counted from the recorded statuses.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Notifications.Commands;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Notifications.Reminders;

/// <summary>
/// Sends computed payment-reminder text to the selected customers, by WhatsApp or SMS.
/// The text is re-computed on the server from the same preview filter, so nothing can be made
/// to go out that the Outstanding screen did not show.
/// </summary>
public record SendOutstandingRemindersCommand(
    Guid CompanyId,
    SendOutstandingRemindersRequestDto Request) : IRequest<SendOutstandingRemindersResultDto>, ICompanyScopedRequest;

public class SendOutstandingRemindersCommandValidator : AbstractValidator<SendOutstandingRemindersCommand>
{
    public SendOutstandingRemindersCommandValidator()
    {
        RuleFor(x => x.Request).NotNull();
        // The pattern match is exact and case-sensitive, so "SMS" or "WhatsApp" fails validation.
        RuleFor(x => x.Request.Channel)
            .Must(c => c is "whatsapp" or "sms")
            .WithMessage("Send by WhatsApp or SMS.");
        // At most 25 ids per request bounds the number of provider calls one command can make.
        RuleFor(x => x.Request.LedgerIds)
            .NotEmpty().WithMessage("Pick the customers to remind.")
            .Must(l => l.Count <= 25)
            .WithMessage("Send at most 25 reminders at a time.");
        RuleFor(x => x.Request.Filter.MessageText).MaximumLength(1000);
    }
}

public class SendOutstandingRemindersCommandHandler
    (IMediator mediator) : IRequestHandler<SendOutstandingRemindersCommand, SendOutstandingRemindersResultDto>
{
    public async Task<SendOutstandingRemindersResultDto> Handle(
        SendOutstandingRemindersCommand command, CancellationToken ct)
    {
        var r = command.Request;

        // Re-compute the preview server-side.
        var preview = await mediator.Send(
            new PreviewOutstandingRemindersQuery(command.CompanyId, r.Filter), ct);
        // ToDictionary throws if the preview lists the same ledger id twice.
        var byId = preview.Parties.ToDictionary(p => p.LedgerId);

        var results = new List<OutstandingReminderResultDto>();
        string? stop = null;

        // Distinct means an id repeated in the request is sent once and gets one result.
        foreach (var id in r.LedgerIds.Distinct())
        {
            // This check comes before the stop check, so an id missing from the preview reports
            // "Nothing pending any more." even after a stop.
            if (!byId.TryGetValue(id, out var p))
            {
                // No longer pending since the list loaded.
                results.Add(new OutstandingReminderResultDto(id, "", null, 0m, "skipped",
                    "Nothing pending any more."));
                continue;
            }
            if (stop != null)
            {
                results.Add(new OutstandingReminderResultDto(id, p.PartyName, p.Phone, p.Amount, "skipped", stop));
                continue;
            }
            if (p.Phone == null)
            {
                results.Add(new OutstandingReminderResultDto(id, p.PartyName, null, p.Amount, "skipped",
                    "No mobile number in the ledger."));
                continue;
            }

            string? error;
            // The validator leaves only "sms" or "whatsapp", so the else branch is WhatsApp.
            if (r.Channel == "sms")
            {
                var sms = await mediator.Send(new SendSmsMessageCommand(
                    command.CompanyId, p.Phone, p.Message, null, id), ct);
                // A failed send with no error message from the provider still gets a non-null
                // error, so it is counted as failed rather than sent.
                error = sms.Success ? null : (sms.ErrorMessage ?? "The SMS was not accepted.");
            }
            else
            {
                var wa = await mediator.Send(new SendWhatsAppMessageCommand(
                    command.CompanyId, p.Phone, p.Message, null, id), ct);
                error = wa.Success ? null : (wa.ErrorMessage ?? "WhatsApp did not accept the message.");
            }

            // A setup problem with the provider stops the run rather than stamping the same
            // failure on every customer.
            if (OutstandingReminders.IsSetupProblem(error))
                stop = error;

            // The party whose send raised the setup problem is itself recorded as failed; only the
            // parties after it are skipped.
            results.Add(new OutstandingReminderResultDto(
                id, p.PartyName, p.Phone, p.Amount, error == null ? "sent" : "failed", error));
        }

        // For example, with three ids where the second send hits a setup problem, the counts are
        // Sent 1, Failed 1 and Skipped 1, and StopReason holds that error.
        return new SendOutstandingRemindersResultDto(
            Sent:    results.Count(x => x.Status == "sent"),
            Skipped: results.Count(x => x.Status == "skipped"),
            Failed:  results.Count(x => x.Status == "failed"),
            Results: results,
            StopReason: stop);
    }
}
