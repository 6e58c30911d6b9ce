namespace BranoRel.Application.Features.Inventory.RateHistory;

/// <summary>
/// Load-time rate context for a voucher.
/// <paramref name="PartyLastRates"/>: stock item → the party's most recent
/// voucher rate. <paramref name="HistoryRates"/>: stock item → historical rate.
/// </summary>
public sealed record ItemRateHistoryDto(
    IReadOnlyDictionary<Guid, PartyLastRateDto> PartyLastRates,
    IReadOnlyDictionary<Guid, decimal> HistoryRates);

/// <summary>A party's most recent rate for one item: the rate, when, and
/// which voucher — enough for "Rs.21.00 on 25-Mar-2026".</summary>
public sealed record PartyLastRateDto(decimal Rate, DateOnly Date, string VoucherNumber);
