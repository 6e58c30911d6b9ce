using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using BranoRel.Application.Features.BranchSync.Services;

namespace BranoRel.Application.Features.BranchSync.RestoreCheck;

/// <summary>
/// Restore-Completeness Check — fingerprint ground truth. A voucher count and a ledger-balance total are independent
/// of each other. A restore where the counts line up but the content does not (a quantity off, a voucher never
/// delivered) would therefore pass silently.
///
/// The fingerprint is deterministic and side-free over a payload alone. It covers the idempotency key (the voucher id
/// when there is no key), the header fields (type, number, date, status, reference, narration, party) and the sorted
/// ledger and item lines. It uses no clock, so origin and replica compute identical fingerprints and a diff is pure
/// signal. It is month-bucketed on the payload's voucher date.
/// </summary>
public static class VoucherFingerprint
{
    /// <summary>
    /// Invariant culture keeps dates and decimals formatted the same on every machine, which the
    /// fingerprints must match across.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string Compute(SyncVoucherPayload p)
    {
        var s = new StringBuilder(256);
        // An empty idempotency key falls back to the voucher id, so every voucher still hashes a
        // stable identity; both sides must apply the same fallback or every fingerprint differs.
        _ = s.Append("K:").Append((p.IdempotencyKey != Guid.Empty ? p.IdempotencyKey : p.VoucherId).ToString("N")).Append('\n');
        _ = s.Append("T:").Append(SyncJson.NameKey(p.VoucherTypeName)).Append('\n');
        _ = s.Append("N:").Append((p.VoucherNumber ?? string.Empty).Trim()).Append('\n');
        _ = s.Append("D:").Append(p.VoucherDate.ToString("yyyy-MM-dd", Inv)).Append('\n');
        _ = s.Append("S:").Append((int)p.Status).Append('\n');
        _ = s.Append("R:").Append((p.ReferenceNumber ?? string.Empty).Trim()).Append('\n');
        _ = s.Append("X:").Append((p.Narration ?? string.Empty).Trim()).Append('\n');
        _ = s.Append("P:").Append(SyncJson.NameKey(p.PartyLedgerName)).Append('\n');
        // Lines are rendered to text and sorted ordinally before hashing, so line order in the
        // payload never changes the fingerprint; two identical lines both stay in, so a duplicated
        // line still changes it.
        foreach (var l in p.Lines.Select(l => $"L:{SyncJson.NameKey(l.LedgerName)}|{(int)l.Side}|{Money(l.Amount)}").OrderBy(x => x, StringComparer.Ordinal))
        {
            _ = s.Append(l).Append('\n');
        }
        // A null IsInward counts as inward (1), so null and true hash the same and only an
        // explicit false differs.
        foreach (var l in p.ItemLines.Select(l => $"I:{SyncJson.NameKey(l.ItemName)}|{Qty(l.Quantity)}|{Qty(l.Rate)}|{Money(l.Amount)}|{(l.IsInward != false ? 1 : 0)}").OrderBy(x => x, StringComparer.Ordinal))
        {
            _ = s.Append(l).Append('\n');
        }

        // SHA-256 prefix: 24 hex characters (96 bits).
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s.ToString()))).Substring(0, 24).ToLowerInvariant();
    }

    /// <summary>
    /// Amounts are rounded half away from zero to two places before formatting, so 10.005 and 10.01
    /// both render "10.01" and scale differences like 10.1 versus 10.10 never change the hash.
    /// </summary>
    private static string Money(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero).ToString("0.00", Inv);
    /// <summary>
    /// Quantities and rates keep up to four places with trailing zeros dropped, so 2.50000 renders
    /// "2.5" and 3.0 renders "3".
    /// </summary>
    private static string Qty(decimal v) => Math.Round(v, 4, MidpointRounding.AwayFromZero).ToString("0.####", Inv);

    /// <summary>
    /// Debit-equals-credit makes the debit leg the voucher total: the sum of the debit lines, each rounded to two
    /// decimals.
    /// </summary>
    public static decimal DebitTotal(SyncVoucherPayload p) =>
        p.Lines.Where(l => l.Side == BranoRel.Domain.Enums.BalanceType.Debit).Sum(l => Math.Round(l.Amount, 2, MidpointRounding.AwayFromZero));

    /// <summary>Month bucket on the payload's own date.</summary>
    public static string Month(DateOnly date) => date.ToString("yyyy-MM", Inv);

    /// <summary>
    /// Per-month content digest: SHA-256 over the sorted per-voucher fingerprints. Order-free and side-free, so origin
    /// and replica compare bucket by bucket; any content change in a month (same count, different content) moves it.
    /// </summary>
    public static string MonthDigest(IEnumerable<string> fingerprints) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join(',', fingerprints.OrderBy(f => f, StringComparer.Ordinal)))))
            .Substring(0, 16).ToLowerInvariant();
}
