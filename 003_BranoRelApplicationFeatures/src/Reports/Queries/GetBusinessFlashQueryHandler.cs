using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// "Today at a Glance" for the selected date range: Sales vs last year,
/// gross profit, bill count, held bills, cash + bank balances, inventory value.
/// </summary>
public partial class GetBusinessFlashQueryHandler : IRequestHandler<GetBusinessFlashQuery, BusinessFlashDto>
{
    private readonly IApplicationDbContext _db;
    private readonly IDateTimeProvider? _clock;
    public GetBusinessFlashQueryHandler(IApplicationDbContext db, IDateTimeProvider? clock = null) { _db = db; _clock = clock; }

    // Longest date range the report accepts, in days.
    public const int MaxDays = 366;

    private static readonly VoucherCategory[] Loaded =
    [
        VoucherCategory.Receipt, VoucherCategory.Payment,
        VoucherCategory.Contra
    ];

    // Bills are bucketed by hour in IST wall-clock time.
    private static readonly TimeSpan Ist = TimeSpan.FromHours(5.5);

    /// <summary>
    /// Midpoints round away from zero, so 2.345 gives 2.35, not 2.34 as banker's rounding would.
    /// </summary>
    private static decimal R(decimal d) => Math.Round(d, 2, MidpointRounding.AwayFromZero);

    // Lower-cased letters and digits only, so "Round-Off" and "round off" compare alike.
    private static string Key(string s) => new(s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    internal static bool IsRoundOff(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var k = Key(name);
        // Key strips spaces and punctuation first, so "Round Off A/c" becomes "roundoffac" and
        // matches; "rounding" must match exactly.
        return k.Contains("roundoff") || k.Contains("roundedoff") || k.Contains("roundingoff") || k == "rounding";
    }

    /// <summary>
    /// A null name is never a discount; the match is case-insensitive and anywhere in the name.
    /// </summary>
    private static bool IsDiscountName(string? name) => name != null && name.Contains("discount", StringComparison.OrdinalIgnoreCase);

    private static bool IsWalkIn(string name)
    {
        var k = Key(name);
        // "cash" and "customer" count only as the whole key, so a name like "Cash in Hand" (key
        // "cashinhand") is not treated as walk-in.
        return k.Contains("walkin") || k.Contains("cashcustomer") || k.Contains("countercustomer") || k is "cash" or "customer";
    }

    private static string HourLabel(int hour)
    {
        string H(int h) => $"{(h % 12 == 0 ? 12 : h % 12)} {(h < 12 ? "AM" : "PM")}";
        // The end hour wraps past midnight: hour 23 gives "11 PM – 12 AM", and hour 0 gives "12 AM
        // – 1 AM".
        return H(hour) + " – " + H((hour + 1) % 24);
    }

    internal static bool IsOrderOrQuotation(Voucher v)
        => v.VoucherType.Category is VoucherCategory.SalesOrder or VoucherCategory.Quotation;

    // Percentage change, one decimal; none when there is nothing to compare against.
    internal static decimal? ChangePercent(decimal now, decimal before)
        => before == 0 ? null : Math.Round((now - before) * 100m / before, 1, MidpointRounding.AwayFromZero);
}
