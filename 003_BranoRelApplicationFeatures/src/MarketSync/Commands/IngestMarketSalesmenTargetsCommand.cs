/*
 * Takes in a batch of salesmen and monthly sales targets for one company, then writes a sync log
 * that sums up the outcome. Salesmen are matched to existing users by normalized email and are
 * either updated or created, and each one is granted access to the company. Each target finds or
 * creates the company's monthly target for its year and month, then upserts a line for a stock
 * group. Every record counts as processed and then as succeeded or failed, so an exception in one
 * record does not stop the rest. The final counts set the log status and the returned result.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.AddOns;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Domain.Entities.Inventory;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MarketSync.Commands;

public record IngestMarketSalesmenTargetsCommand(Guid CompanyId, MarketSalesmenTargetIngestDto IngestDto) 
    : IRequest<MarketSyncExecutionResultDto>, ICompanyScopedRequest;

public class IngestMarketSalesmenTargetsCommandHandler : IRequestHandler<IngestMarketSalesmenTargetsCommand, MarketSyncExecutionResultDto>
{
    private readonly IApplicationDbContext _db;

    public IngestMarketSalesmenTargetsCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<MarketSyncExecutionResultDto> Handle(IngestMarketSalesmenTargetsCommand request, CancellationToken cancellationToken)
    {
        int processed = 0;
        int succeeded = 0;
        int failed = 0;

        // 1. Process Salesmen
        if (request.IngestDto.Salesmen != null && request.IngestDto.Salesmen.Count > 0)
        {
            // Looked up once before the loop; this is the first role matching any of the three
            // names, and when it is null new users get no role.
            var defaultRole = await _db.Roles.FirstOrDefaultAsync(r => r.Name == "Sales" || r.Name == "Salesman" || r.Name == "Standard", cancellationToken);

            // Emails are trimmed and lowercased the same way as in the loop below, so dictionary
            // lookups match; blank emails are left out.
            var requestedEmails = request.IngestDto.Salesmen
                .Where(sm => !string.IsNullOrWhiteSpace(sm.Email))
                .Select(sm => sm.Email.Trim().ToLowerInvariant())
                .Distinct()
                .ToList();

            Dictionary<string, ApplicationUser> usersByEmail;
            // With no usable emails the database query is skipped.
            if (requestedEmails.Count == 0)
            {
                usersByEmail = new Dictionary<string, ApplicationUser>();
            }
            else
            {
                // Keys are the stored emails lowercased, matching the normalized request emails.
                usersByEmail = await _db.Users
                    .Where(u => requestedEmails.Contains(u.Email.ToLower()))
                    .ToDictionaryAsync(u => u.Email.ToLower(), cancellationToken);
            }

            // A created user is added to usersByEmail, so a later entry with the same email in
            // this batch updates that user instead of creating a second one.
            foreach (var sm in request.IngestDto.Salesmen)
            {
                processed++;
                try
                {
                    // A blank email gets a generated address built from six characters of a new
                    // GUID, so each such entry creates a separate new user.
                    var email = string.IsNullOrWhiteSpace(sm.Email)
                        ? "sales_" + Guid.NewGuid().ToString().Substring(0, 6) + "@market.connect"
                        : sm.Email.Trim().ToLowerInvariant();
                    
                    if (!usersByEmail.TryGetValue(email, out var user))
                    {
                        user = new ApplicationUser(
                            sm.Name,
                            email,
                            passwordHash: "AQAAAAIAAYagAAAAENK47...market_managed_account",
                            phoneNumber: sm.Phone
                        );
                        user.GrantCompanyAccess(request.CompanyId);
                        _db.Users.Add(user);
                        // The new user is saved before the role is assigned and saved again, so
                        // earlier records stay persisted even if a later step throws.
                        await _db.SaveChangesAsync(cancellationToken);
                        usersByEmail[email] = user;

                        if (defaultRole != null)
                        {
                            user.AssignRole(defaultRole.Id);
                            await _db.SaveChangesAsync(cancellationToken);
                        }
                    }
                    else
                    {
                        // An existing user gets the incoming name and phone and is granted access
                        // to this company.
                        user.Rename(sm.Name);
                        user.SetPhoneNumber(sm.Phone);
                        user.GrantCompanyAccess(request.CompanyId);
                        await _db.SaveChangesAsync(cancellationToken);
                    }
                    succeeded++;
                }
                catch
                {
                    // Any exception counts the record as failed, and the loop moves on to the next
                    // one.
                    failed++;
                }
            }
        }

        // 2. Process Sales Targets
        if (request.IngestDto.Targets != null && request.IngestDto.Targets.Count > 0)
        {
            // The company's stock groups are loaded once and matched in memory for every target.
            var stockGroups = await _db.StockItemGroups
                .Where(g => g.CompanyId == request.CompanyId)
                .ToListAsync(cancellationToken);

            foreach (var t in request.IngestDto.Targets)
            {
                processed++;
                try
                {
                    // A year of 2000 or below, or a month outside 1–12, falls back to the current
                    // UTC value; for example, month 0 received in June becomes 6.
                    int targetYear = t.Year > 2000 ? t.Year : DateTime.UtcNow.Year;
                    int targetMonth = (t.Month >= 1 && t.Month <= 12) ? t.Month : DateTime.UtcNow.Month;

                    // Items are loaded with the target so UpsertItem can see the existing lines.
                    var monthlyTarget = await _db.MonthlyTargets
                        .Include(m => m.Items)
                        .FirstOrDefaultAsync(m => m.CompanyId == request.CompanyId && m.Year == targetYear && m.Month == targetMonth, cancellationToken);

                    if (monthlyTarget == null)
                    {
                        monthlyTarget = new MonthlyTarget(request.CompanyId, targetYear, targetMonth, TargetGranularity.StockGroupWise);
                        _db.MonthlyTargets.Add(monthlyTarget);
                        // Saved at once, so a later target in the same batch for the same month
                        // finds this row through the query above.
                        await _db.SaveChangesAsync(cancellationToken);
                    }

                    // Names are compared without regard to case; when the name is blank or has no
                    // match, the company's first group is used, or null if the company has none.
                    var group = stockGroups.FirstOrDefault(g => !string.IsNullOrWhiteSpace(t.StockGroupName) && g.Name.Equals(t.StockGroupName, StringComparison.OrdinalIgnoreCase))
                              ?? stockGroups.FirstOrDefault();

                    string groupName = group?.Name ?? t.StockGroupName ?? "General Items";

                    // Non-positive inputs get defaults; for example, qty 0 and amount 5000 become
                    // qty 100 and rate 50.00, with a cost rate of 40.00, and 1000/3 rounds to
                    // 333.33.
                    decimal qty = t.TargetQuantity > 0 ? t.TargetQuantity : 100;
                    decimal amount = t.TargetAmount > 0 ? t.TargetAmount : 100000;
                    decimal rate = qty > 0 ? Math.Round(amount / qty, 2, MidpointRounding.AwayFromZero) : 100;

                    monthlyTarget.UpsertItem(
                        itemCategoryName: groupName,
                        targetSalesQuantity: qty,
                        avgSellingPrice: rate,
                        avgCostRate: rate * 0.8m,
                        expectedGpPercent: 20,
                        stockItemGroupId: group?.Id
                    );
                    succeeded++;
                }
                catch
                {
                    failed++;
                }
            }
        }

        // Persists the item upserts from the target loop, which are not saved inside it.
        await _db.SaveChangesAsync(cancellationToken);

        var log = new MarketSyncLog(request.CompanyId, "InboundWebhook", "SalesmenTargets", "MarketToErp");
        log.Complete(
            status: failed == 0 ? "Success" : (succeeded > 0 ? "Partial" : "Failed"),
            totalProcessed: processed,
            totalSucceeded: succeeded,
            totalFailed: failed
        );

        _db.MarketSyncLogs.Add(log);
        // Saved before building the result, so log.Id is available for LogId.
        await _db.SaveChangesAsync(cancellationToken);

        return new MarketSyncExecutionResultDto(
            LogId: log.Id,
            Success: failed == 0,
            Status: log.Status,
            Module: "SalesmenTargets",
            Direction: "MarketToErp",
            RecordsProcessed: processed,
            RecordsSucceeded: succeeded,
            RecordsFailed: failed,
            Message: $"Processed {processed} items ({succeeded} succeeded, {failed} failed).",
            DetailsJson: null
        );
    }
}
