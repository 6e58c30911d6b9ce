using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Notifications;
using BranoRel.Shared.Text;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.Notifications.Commands;

// Sends a plain-text SMS.
//
// PartyLedgerId is OPTIONAL: when a party's ledger is passed, the outcome of the send is also recorded
// in that party's message history.
//
// When the voucher's branch is known, a signature mention is appended to the text here (see BranchSignature).
public record SendSmsMessageCommand(
    Guid CompanyId,
    string RecipientPhone,
    string Message,
    Guid? VoucherId = null,
    Guid? PartyLedgerId = null) : IRequest<SendSmsMessageResultDto>, ICompanyScopedRequest;

public record SendSmsMessageResultDto(bool Success, string? ErrorMessage, string? FormattedRecipientPhone);

public class SendSmsMessageCommandValidator : AbstractValidator<SendSmsMessageCommand>
{
    public SendSmsMessageCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.RecipientPhone).NotEmpty().WithMessage("Recipient phone number is required.");
        RuleFor(x => x.Message).NotEmpty().WithMessage("Message text is required.")
            .MaximumLength(1000).WithMessage("An SMS can be at most 1000 characters - shorten the message.");
    }
}

public class SendSmsMessageCommandHandler : IRequestHandler<SendSmsMessageCommand, SendSmsMessageResultDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ISmsTextSender _sms;
    private readonly ILogger<SendSmsMessageCommandHandler> _logger;

    public SendSmsMessageCommandHandler(IApplicationDbContext db, ISmsTextSender sms,
        ILogger<SendSmsMessageCommandHandler> logger)
    {
        _db = db;
        _sms = sms;
        _logger = logger;
    }

    public async Task<SendSmsMessageResultDto> Handle(SendSmsMessageCommand request, CancellationToken ct)
    {
        var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == request.CompanyId, ct);
        if (company is null)
            return new SendSmsMessageResultDto(false, "Company not found.", null);

        var (configured, reason) = _sms.DescribeTextSms(company);
        if (!configured)
            return new SendSmsMessageResultDto(false, reason, null);

        var e164 = PhoneNumberNormalizer.ToIndianE164(request.RecipientPhone);
        // Fewer than 10 characters cannot hold a 10-digit mobile, so the send is refused before
        // contacting the sender.
        if (string.IsNullOrWhiteSpace(e164) || e164.Length < 10)
            return new SendSmsMessageResultDto(false, "Invalid phone number. Please enter a valid 10-digit mobile number.", null);

        // The sender is given the unprefixed 10-digit mobile; the normalized number is returned for display.
        var mobile10 = new string(e164.Where(char.IsDigit).ToArray());
        // Keeps the last ten digits, so a country-prefixed number such as 919876543210 becomes
        // 9876543210; shorter inputs pass through unchanged.
        mobile10 = mobile10.Length <= 10 ? mobile10 : mobile10[^10..];

        // Append a signature mention when the voucher's branch is known; see BranchSignature.
        var body = request.Message.Trim();
        var signatoryName = await BranchSignature.ForVoucherAsync(_db, request.CompanyId, request.VoucherId, ct);
        // The signature is applied to the trimmed text, so the sent body can exceed the
        // validator's 1000-character limit on Message.
        var messageBody = BranchSignature.Apply(body, signatoryName, 306);

        var result = await _sms.SendTextAsync(company, mobile10, messageBody, ct);

        // Record the outcome in the party's message history only when a real ledger was supplied;
        // otherwise just surface the send result.
        if (request.PartyLedgerId is { } partyLedgerId && partyLedgerId != Guid.Empty)
        {
            try
            {
                // The history stores the original message without signature, cut to 200
                // characters: 197 characters plus "...".
                _db.Notifications.Add(new Notification(
                    request.CompanyId, partyLedgerId, request.VoucherId, "SMS",
                    request.Message.Length > 200 ? request.Message[..197] + "..." : request.Message,
                    NotificationChannel.Sms,
                    result.Success ? NotificationStatus.Sent : NotificationStatus.Failed));
                await _db.SaveChangesAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not record the SMS in the party's message history.");
            }
        }

        // Success and error come straight from the sender; the normalized number is returned even
        // when the send failed.
        return new SendSmsMessageResultDto(result.Success,
            result.Error != null ? "The SMS was not sent: " + result.Error : null, e164);
    }
}
