/*
 * Lists a company's undeleted message templates and, when it has none, seeds and saves a fixed
 * starter set before returning it. The handler puts the default template first and orders the rest
 * by name, then maps each entity to a DTO. The static helpers build the starter set, whose first
 * three entries are the balance-confirmation templates. AddMissingConfirmationTemplatesAsync uses
 * those same three to top up companies that already have templates.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Notifications.Dtos;
using BranoRel.Domain.Entities.Notifications;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Notifications.Queries;

public record GetMessageTemplatesQuery(Guid CompanyId) : IRequest<IReadOnlyList<MessageTemplateDto>>, ICompanyScopedRequest;

public class GetMessageTemplatesQueryHandler
    (IApplicationDbContext db) : IRequestHandler<GetMessageTemplatesQuery, IReadOnlyList<MessageTemplateDto>>
{
    public async Task<IReadOnlyList<MessageTemplateDto>> Handle(GetMessageTemplatesQuery request, CancellationToken ct)
    {
        // IsDefault sorts descending, so a true value comes before false, and templates with the
        // same flag are ordered by Name.
        var templates = await db.MessageTemplates
            .Where(t => t.CompanyId == request.CompanyId && !t.IsDeleted)
            .OrderByDescending(t => t.IsDefault)
            .ThenBy(t => t.Name)
            .ToListAsync(ct);

        // Only undeleted templates are counted, so a company that deleted every template gets the
        // whole starter set again on its next fetch.
        if (templates.Count == 0)
        {
            var seedTemplates = GetDefaultSeedTemplates(request.CompanyId);
            db.MessageTemplates.AddRange(seedTemplates);
            await db.SaveChangesAsync(ct);
            // The seeded list is returned in seed order, with the three confirmation templates
            // ahead of the default one, not in the query's default-first order.
            templates = seedTemplates;
        }

        return templates.Select(t => new MessageTemplateDto(
            t.Id, t.CompanyId, t.Name, t.Channel, t.VoucherCategory, t.TemplateText, t.IsDefault, t.CreatedAtUtc))
            .ToList();
    }

    /// <summary>
    /// Marks a template as asking the party to confirm their balance.
    /// </summary>
    public const string ConfirmTag = "{ConfirmRequest}";

    /// <summary>
    /// Each call builds new, unsaved entities for the given company. Each text carries ConfirmTag
    /// at the point where the balance-confirmation request goes.
    /// </summary>
    public static List<MessageTemplate> GetConfirmationTemplates(Guid companyId) =>
    [
        new MessageTemplate(
            companyId, "Sales Invoice with Balance Confirmation", "all", "sales",
            "Dear {PartyName},\n" +
            "Your {VoucherType} #{VoucherNumber} dated {VoucherDate} for Rs. {Amount} from {CompanyName}.\n" +
            "• Previous balance: Rs. {PreviousBalance}\n" +
            "• Balance now: Rs. {CurrentBalance}\n" +
            "{ConfirmRequest}\n" +
            "Thank you for your business!",
            isDefault: false),

        new MessageTemplate(
            companyId, "POS Bill with Balance Confirmation", "all", "pos",
            "Dear {PartyName}, your bill {VoucherNumber} dated {VoucherDate} for Rs. {Amount} from {CompanyName}.\n" +
            "• Balance now: Rs. {CurrentBalance}\n" +
            "{ConfirmRequest}\n" +
            "Thank you for shopping with us!",
            isDefault: false),

        new MessageTemplate(
            companyId, "Receipt with Balance Confirmation", "all", "receipt",
            "Dear {PartyName}, we have received Rs. {Amount} vide receipt #{VoucherNumber} dated {VoucherDate}. Thank you!\n" +
            "• Previous balance: Rs. {PreviousBalance}\n" +
            "• Balance now: Rs. {CurrentBalance}\n" +
            "{ConfirmRequest}\n" +
            "- {CompanyName}",
            isDefault: false),
    ];

    /// <summary>
    /// Bring existing companies up to date: each confirmation template is added to a company that
    /// already has templates but neither one of that category carrying the tag nor one by the same
    /// name. Returns the number added.
    /// </summary>
    public static async Task<int> AddMissingConfirmationTemplatesAsync(
        IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        // All of the company's undeleted templates are loaded once, so each confirmation template
        // is checked against them in memory.
        var existing = await db.MessageTemplates
            .Where(t => t.CompanyId == companyId && !t.IsDeleted)
            .ToListAsync(ct);

        if (existing.Count == 0)
            return 0; // brand-new company; the next template fetch seeds every one of these with it

        var added = 0;
        foreach (var t in GetConfirmationTemplates(companyId))
        {
            // Already has a template of this category with the tag (matched case-insensitively),
            // or already has a template by this name.
            bool has = existing.Any(e => e.VoucherCategory == t.VoucherCategory &&
                                         e.TemplateText.Contains(ConfirmTag,
                                             StringComparison.OrdinalIgnoreCase));
            // For example, a company with a sales template containing "{confirmrequest}" in lower
            // case already counts as having the sales one. It gets only the POS and receipt ones,
            // unless a template with one of those names exists, and the method returns 2 or fewer.
            bool namedSame = existing.Any(e =>
                string.Equals(e.Name, t.Name, StringComparison.OrdinalIgnoreCase));
            if (has || namedSame) continue;

            // This only stages the insert on the context. Nothing is saved here, so the additions
            // are stored only when the caller calls SaveChangesAsync.
            db.MessageTemplates.Add(t);
            added++;
        }
        return added;
    }

    /// <summary>
    /// Eight templates in all: the three confirmation ones, then five others. Only Standard Voucher
    /// Summary is marked default, so the handler's sort lists it first on later fetches.
    /// </summary>
    public static List<MessageTemplate> GetDefaultSeedTemplates(Guid companyId) =>
    [
        ..GetConfirmationTemplates(companyId),

        new MessageTemplate(
            companyId,
            "Standard Voucher Summary",
            "all",
            "all",
            "Dear {PartyName}, your {VoucherType} #{VoucherNumber} dated {VoucherDate} for Rs. {Amount} from {CompanyName} has been recorded. Thank you for your business.",
            isDefault: true),

        new MessageTemplate(
            companyId,
            "Detailed Invoice with Items",
            "all",
            "sales",
            "Dear {PartyName},\nThank you for choosing {CompanyName}.\nYour {VoucherType} #{VoucherNumber} dated {VoucherDate} for Rs. {Amount} is confirmed.\n• Items: {ItemsSummary}\n• Note: {Narration}\nThank you for your business!",
            isDefault: false),

        new MessageTemplate(
            companyId,
            "Quick POS Bill Receipt",
            "all",
            "pos",
            "Dear {PartyName}, your bill {VoucherNumber} dated {VoucherDate} for Rs. {Amount} from {CompanyName}. Thank you for shopping with us! Cashier: {CashierName}",
            isDefault: false),

        new MessageTemplate(
            companyId,
            "Payment Receipt Confirmation",
            "all",
            "receipt",
            "Dear {PartyName}, we gratefully acknowledge receipt of payment Rs. {Amount} against voucher #{VoucherNumber} on {VoucherDate}. Thank you! - {CompanyName}",
            isDefault: false),

        new MessageTemplate(
            companyId,
            "Outstanding Bill Reminder",
            "all",
            "sales",
            "Dear {PartyName}, this is a friendly payment reminder for bill #{VoucherNumber} dated {VoucherDate} for Rs. {Amount} from {CompanyName}.\n• Due Date: {DueDate}\nPlease arrange settlement. Thank you.",
            isDefault: false)
    ];
}
