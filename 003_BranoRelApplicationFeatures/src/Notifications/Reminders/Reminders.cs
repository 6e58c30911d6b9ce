using BranoRel.Application.Features.Reports.Common;

namespace BranoRel.Application.Features.Notifications.Reminders;

/// <summary>
/// What the reminders dialog sends: the ageing question, how the balance is drawn
/// down, and what is left over.
/// </summary>
public record OutstandingReminderFilterDto(
    DateOnly?                    AsOfDate   = null,
    UnreferencedSettlementMethod Method     = UnreferencedSettlementMethod.Fifo,
    string?                      Bucket     = null,
    decimal                      MinAmount  = 0m,
    string?                      MessageText = null);

/// <summary>
/// One line of the recipient list the operator sees before anything leaves:
/// which customer this reminder is for, where it goes, and the body that
/// will be sent.
/// </summary>
public record OutstandingReminderPartyDto(
    Guid     LedgerId,
    string?  PartyName,
    string?  Phone,
    decimal  Amount,
    int      BillCount,
    DateOnly? OldestDue,
    int      MaxOverdueDays,
    string?  Message);

/// <summary>
/// The whole recipient list as of a date, with how many parties have a phone,
/// how many have none, and the total amount.
/// </summary>
public record OutstandingReminderPreviewDto(
    DateOnly                             AsOfDate,
    IReadOnlyList<OutstandingReminderPartyDto> Parties,
    int                                  WithPhone,
    int                                  WithoutPhone,
    decimal                              TotalAmount);

/// <summary>
/// Which channel the message travels on, and optionally which customers it goes to.
/// </summary>
public record SendOutstandingRemindersRequestDto(
    OutstandingReminderFilterDto Filter,
    string                       Channel,
    IReadOnlyList<Guid>?         LedgerIds);
