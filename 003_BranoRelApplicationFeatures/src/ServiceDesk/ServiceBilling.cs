using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Ledgers.Commands;
using BranoRel.Application.Features.Vouchers.Returns;

using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;

using MediatR;

using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.ServiceDesk;

/// <summary>
/// The money step of a service job: what a bill charges, the ledgers and the service item it posts to, and
/// the voucher types it posts with.
/// </summary>
public static class ServiceBilling
{
    public const string ChargesLedgerName = "Service Charges";

    public const string AdvancesLedgerName = "Service Advances";

    public const string ServiceSac = "9987";

    public static readonly IReadOnlyList<decimal> GstRates = new decimal[] { 0m, 5m, 12m, 18m, 28m };

    /// <summary>
    /// What one bill charges for a service: the advances already in the books first, then the advances not
    /// yet in the books; the rest is either collected now or left on the customer's account. Paying more
    /// than is due, or leaving something due without a customer account, is refused.
    /// </summary>
    public static ServiceBillPlan Plan(decimal charges, decimal gstPercent,
        decimal advanceInBooks, decimal advanceNotInBooks, decimal paidNow,
        bool hasCustomerAccount, bool interState = false)
    {
        if (charges < 0 || advanceInBooks < 0 || advanceNotInBooks < 0 || paidNow < 0)
        {
            throw new ArgumentException("Amounts cannot be negative.");
        }

        // Only these exact slab values pass, so 18.0m is accepted but 18.5m is refused before any
        // amount is worked out.
        if (!GstRates.Contains(gstPercent))
        {
            throw new ArgumentException("GST must be 0, 5, 12, 18 or 28 %.");
        }

        var charge = Math.Round(charges, 2, MidpointRounding.AwayFromZero);
        // Advances already in the books are taken before the ones not yet in the books, and
        // neither can take more than is still due. An advance larger than the charge leaves its
        // excess unused.
        var movedIn = Math.Min(Math.Round(advanceInBooks, 2, MidpointRounding.AwayFromZero), charge);
        var remainder = charge - movedIn;
        var withdrawn = Math.Min(Math.Round(advanceNotInBooks, 2, MidpointRounding.AwayFromZero), remainder);
        remainder -= withdrawn;

        // The payment is rounded before it is compared, so a payment that differs from the amount
        // due only past the second decimal is not refused.
        paidNow = Math.Round(paidNow, 2, MidpointRounding.AwayFromZero);
        if (paidNow > remainder)
        {
            throw new ArgumentException(remainder == 0
                ? "Nothing more is due - the advance covers the charges."
                : $"Only {remainder.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} is due - the amount paid now is more than that.");
        }
        // Whatever the advances and the payment now leave unpaid stays on the customer's account,
        // so a carried amount needs an account to post to. Example: charge 1000, advance in books
        // 300, advance not in books 200, paid now 400 leaves 100 carried.
        var carried = remainder - paidNow;
        if (carried > 0 && !hasCustomerAccount)
        {
            throw new ArgumentException($"{carried.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} is still due. Collect it now, or find the customer's bill (so the job has their account) to leave it on their account.");
        }

        // The charge is what the customer said - the GST is in the price.
        var taxable = gstPercent == 0 ? charge : Math.Round(charge * 100 / (100 + gstPercent), 2, MidpointRounding.AwayFromZero);
        // Tax is found by subtraction, not by its own rounding, so taxable plus tax always equals
        // the charge. Example: 1180 at 18% gives taxable 1000.00 and tax 180.00, and 1000 at 18%
        // gives taxable 847.46 and tax 152.54.
        var tax = charge - taxable;
        decimal cgst = 0, sgst = 0, igst = 0;
        if (interState)
        {
            igst = tax;
        }
        else
        {
            // SGST takes whatever is left after CGST, so an odd paisa goes to SGST and the two
            // halves always add back to the tax. Example: tax 152.55 splits into CGST 76.28 and
            // SGST 76.27.
            cgst = Math.Round(tax / 2, 2, MidpointRounding.AwayFromZero);
            sgst = tax - cgst;
        }
        // Collected is the withdrawn advance plus the payment now, because both come in as money
        // against this bill. The last value is the booked advance the bill leaves untouched,
        // worked from the rounded figure so it stays in step with movedIn.
        return new ServiceBillPlan(charge, taxable, cgst, sgst, igst,
            movedIn, withdrawn + paidNow, carried,
            Math.Round(advanceInBooks, 2, MidpointRounding.AwayFromZero) - movedIn);
    }

    /// <summary>Whether the ledger is one of the company's cash or bank ledgers.</summary>
    public static Task<bool> IsMoneyLedgerAsync(IApplicationDbContext db, Guid companyId, Guid ledgerId, CancellationToken ct)
        => ReturnMath.IsCashOrBankAsync(db, companyId, ledgerId, ct);

    /// <summary>The company's own tills and banks: the ledgers under Cash-in-Hand and the bank groups, cash
    /// first, then by name.</summary>
    public static async Task<IReadOnlyList<ServiceMoneyLedgerDto>> MoneyLedgersAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        var tree = await GroupTree.LoadAsync(db, companyId, ct);
        var rows = await db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == companyId)
            .Select(l => new { l.Id, l.Name, l.AccountGroupId })
            .ToListAsync(ct);
        return rows
            .Select(l => new { l.Id, l.Name,
                Cash = tree.IsUnder(l.AccountGroupId, "Cash-in-Hand"),
                Bank = tree.IsUnder(l.AccountGroupId, "Bank Accounts", "Bank OD A/c", "Bank OCC A/c") })
            .Where(l => l.Cash || l.Bank)
            .OrderByDescending(l => l.Cash)
            .ThenBy(l => l.Name, StringComparer.OrdinalIgnoreCase)
            .Select(l => new ServiceMoneyLedgerDto(l.Id, l.Name, l.Cash))
            .ToList();
    }

    private static async Task<Guid> GroupAsync(IApplicationDbContext db, Guid companyId, string name,
        GroupNature nature, BalanceType side, CancellationToken ct)
    {
        // The name match ignores case, so an existing group that differs only in case is reused
        // and no new one is made.
        var lowered = name.ToLower();
        var existing = await db.AccountGroups
            .Where(g => g.CompanyId == companyId && g.Name.ToLower() == lowered)
            .Select(g => (Guid?)g.Id).FirstOrDefaultAsync(ct);
        if (existing is not null)
        {
            return existing.Value;
        }

        // A new group is saved straight away so that its id exists before any ledger is placed
        // under it.
        var group = new AccountGroup(companyId, name, nature, side, null, true, false);
        db.AccountGroups.Add(group);
        await db.SaveChangesAsync(ct);
        return group.Id;
    }

    private static async Task<Guid> LedgerAsync(IApplicationDbContext db, Guid companyId, string name,
        string groupName, GroupNature nature, BalanceType side, CancellationToken ct)
    {
        var lowered = name.ToLower();
        var existing = await db.Ledgers
            .Where(l => l.CompanyId == companyId && l.Name.ToLower() == lowered)
            .Select(l => (Guid?)l.Id).FirstOrDefaultAsync(ct);
        if (existing is not null)
        {
            return existing.Value;
        }

        // When the ledger has to be created, its group is looked up, or made, by name with the
        // same nature and balance side as the ledger. The new ledger starts with a zero opening
        // balance.
        var ledger = new Ledger(companyId, name, await GroupAsync(db, companyId, groupName, nature, side, ct), 0m, side);
        db.Ledgers.Add(ledger);
        await db.SaveChangesAsync(ct);
        return ledger.Id;
    }

    /// <summary>Service charges are income; advances are a liability until a bill takes them.</summary>
    public static Task<Guid> ChargesLedgerAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct)
        => LedgerAsync(db, companyId, ChargesLedgerName, "Indirect Incomes", GroupNature.Income, BalanceType.Credit, ct);

    public static Task<Guid> AdvancesLedgerAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct)
        => LedgerAsync(db, companyId, AdvancesLedgerName, "Current Liabilities", GroupNature.Liability, BalanceType.Credit, ct);

    /// <summary>The company's own service item for a GST rate - named by the rate, SAC 9987, unit Nos.</summary>
    public static async Task<Guid> ServiceItemAsync(IApplicationDbContext db, Guid companyId, decimal gstPercent, CancellationToken ct)
    {
        // One item is kept per rate, and the name is the key used to find it again. Because of the
        // 0.## format, 18m and 18.00m both give "GST 18%" and lead to the same item.
        var name = gstPercent == 0 ? "Service Charges (no GST)" : $"Service Charges (GST {gstPercent.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}%)";
        var lowered = name.ToLower();
        var existing = await db.StockItems
            .Where(s => s.CompanyId == companyId && s.Name.ToLower() == lowered)
            .Select(s => (Guid?)s.Id).FirstOrDefaultAsync(ct);
        if (existing is not null)
        {
            return existing.Value;
        }

        // A unit named Nos or Numbers is preferred. Failing that, any unit the company has is
        // used, the first by symbol, and one is created only when the company has no units at all.
        var unit = await db.Units.Where(u => u.CompanyId == companyId && (u.Symbol.ToLower() == "nos" || u.Name.ToLower() == "numbers"))
            .Select(u => (Guid?)u.Id).FirstOrDefaultAsync(ct)
            ?? await db.Units.Where(u => u.CompanyId == companyId).OrderBy(u => u.Symbol).Select(u => (Guid?)u.Id).FirstOrDefaultAsync(ct);
        if (unit is null)
        {
            var nos = new UnitOfMeasure(companyId, "Nos", "Numbers", 0);
            db.Units.Add(nos);
            await db.SaveChangesAsync(ct);
            unit = nos.Id;
        }

        var item = new StockItem(companyId, name, unit.Value, 0m, 0m, 0m, 0m, ServiceSac, gstPercent,
            null, null, null, null, null, null, false);
        db.StockItems.Add(item);
        await db.SaveChangesAsync(ct);
        return item.Id;
    }

    /// <summary>The head GST ledgers, for a bill that carries its own tax split.</summary>
    public static async Task<(Guid? Central, Guid? State, Guid? Integrated, Guid? Combined)> OutputGstLedgersAsync(
        IApplicationDbContext db, ISender sender, Guid companyId, CancellationToken ct)
    {
        async Task<(Guid? Central, Guid? State, Guid? Integrated, Guid? Combined)> LoadAsync()
        {
            var ledgers = await db.Ledgers.AsNoTracking().Where(l => l.CompanyId == companyId)
                .Select(l => new { l.Id, l.Name }).ToListAsync(ct);
            // Ledgers with input, ITC, RCM or reverse in their names are left out, so a
            // purchase-side or reverse-charge ledger is never picked as output tax. Among the
            // rest, the shortest name wins.
            var output = ledgers
                .Where(l => !l.Name.Contains("input", StringComparison.OrdinalIgnoreCase)
                         && !l.Name.Contains("itc", StringComparison.OrdinalIgnoreCase)
                         && !l.Name.Contains("rcm", StringComparison.OrdinalIgnoreCase)
                         && !l.Name.Contains("reverse", StringComparison.OrdinalIgnoreCase))
                // "Output CGST" outranks a "CGST" ledger by name alone, which is what the invoice wants anyway.
                .OrderByDescending(l => l.Name.Contains("output", StringComparison.OrdinalIgnoreCase))
                .ThenBy(l => l.Name.Length)
                .ToList();

            Guid? Pick(GstLedgerNames.Head h)
                => output.FirstOrDefault(l => GstLedgerNames.Classify(l.Name) == h)?.Id;

            return (Central: Pick(GstLedgerNames.Head.Central), State: Pick(GstLedgerNames.Head.State),
                Integrated: Pick(GstLedgerNames.Head.Integrated), Combined: Pick(GstLedgerNames.Head.Combined));
        }

        var result = await LoadAsync();
        // The ensure command runs only when a CGST or SGST ledger is missing and there is no
        // combined ledger to stand in for them. It is followed by one more lookup, and whatever
        // that lookup finds is returned, even if some heads are still null.
        if (result.Central is null || result.State is null)
        {
            if (result.Combined is null)
            {
                await sender.Send(new EnsureGstLedgersCommand(companyId), ct);
                // Create the missing GST ledgers, then look once more.
                result = await LoadAsync();
            }
        }

        return result;
    }

    /// <summary>The company's voucher type for a category: the default one first, else the oldest.</summary>
    public static async Task<Guid> VoucherTypeAsync(IApplicationDbContext db, Guid companyId, VoucherCategory category, CancellationToken ct)
    {
        // A default voucher type wins over the rest, and among equals the oldest is used. When the
        // company has no type of this category, the method throws.
        var type = await db.VoucherTypes.AsNoTracking()
            .Where(vt => vt.CompanyId == companyId && vt.Category == category)
            .OrderByDescending(vt => vt.IsDefault).ThenBy(vt => vt.CreatedAtUtc)
            .Select(vt => (Guid?)vt.Id).FirstOrDefaultAsync(ct);
        return type ?? throw new ValidationAppException(new Dictionary<string, string[]>
        {
            [string.Empty] = new[] { $"The company has no {category} voucher type - add one in Voucher Types first." },
        });
    }
}
