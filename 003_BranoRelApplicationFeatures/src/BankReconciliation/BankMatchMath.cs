using System.Security.Cryptography;
using System.Text;

namespace BranoRel.Application.Features.BankReconciliation;

public static class BankMatchMath
{
    /// <summary>
    /// Half a cent either way, so 10.004 matches 10.00 but 10.006 does not.
    /// </summary>
    public static readonly decimal AmountTolerance = 0.005m;
    public const int MinReferenceLength = 6;
    /// <summary>
    /// Window runs from one day before receipt to ten days after, both ends inclusive.
    /// </summary>
    public const int DaysBefore = 1;
    public const int DaysAfter = 10;

    /// Alphanumeric uppercase only — references in statements are often delimited by slashes,
    /// dashes or spaces, and the order number and the line might differ in separators.
    public static string Normalise(string s) =>
        new string((s ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    public static bool AmountMatches(decimal a, decimal b) => Math.Abs(a - b) <= AmountTolerance;

    public static bool ReferenceMatches(string paymentReference, MatchLine line)
    {
        var key = Normalise(paymentReference);
        // Short keys would match by chance inside unrelated text, so they never count as a
        // reference hit.
        if (key.Length < MinReferenceLength) return false;
        return Normalise(line.Reference).Contains(key, StringComparison.Ordinal)
            || Normalise(line.Description).Contains(key, StringComparison.Ordinal);
    }

    public static bool InWindow(DateOnly received, DateOnly lineDate) =>
        lineDate >= received.AddDays(-DaysBefore) && lineDate <= received.AddDays(DaysAfter);

    /// All lines that are potential matches for a single payment.
    public static IReadOnlyList<MatchCandidate> Candidates(MatchPayment payment, IEnumerable<MatchLine> lines) =>
        lines.Where(l => AmountMatches(payment.Amount, l.Credit))
             .Select(l =>
             {
                 var refHit = ReferenceMatches(payment.Reference, l);
                 // Absolute gap, so a line before receipt scores the same as one the same number
                 // of days after.
                 var dayGap = Math.Abs(l.Date.DayNumber - payment.ReceivedDate.DayNumber);
                 // reference dominates, then window, then closeness in time
                 var score = (refHit ? 1000 : 0) + (InWindow(payment.ReceivedDate, l.Date) ? 100 : 0) + Math.Max(0, 50 - dayGap);
                 return new MatchCandidate(l.Id, score, refHit);
             })
             .OrderByDescending(c => c.Score).ThenBy(c => c.LineId)
             .ToList();

    /// A pair is auto-confirmed only when the reference is in the description AND both sides are
    /// unambiguous. Deliberately gives up on more complex situations — those are for the human.
    public static IReadOnlyList<AutoMatchPair> AutoMatch(IReadOnlyList<MatchPayment> payments, IReadOnlyList<MatchLine> lines)
    {
        // per payment: the candidates that are strong (matched by reference)
        var strong = new Dictionary<Guid, List<Guid>>();
        foreach (var p in payments)
        {
            // Only reference hits count; a line matching on amount and date alone is never
            // auto-confirmed.
            var ids = Candidates(p, lines).Where(c => c.ReferenceMatch).Select(c => c.LineId).ToList();
            if (ids.Count > 0) strong[p.Id] = ids;
        }
        // how many payments vie for each line
        var contenders = strong.SelectMany(kv => kv.Value.Select(l => (line: l, pay: kv.Key)))
            .GroupBy(x => x.line).ToDictionary(g => g.Key, g => g.Select(x => x.pay).Distinct().Count());

        var pairs = new List<AutoMatchPair>();
        foreach (var (payId, ids) in strong)
        {
            if (ids.Count != 1) continue;              // more than one line in the description → human
            var lineId = ids[0];
            // Every strong line appears in contenders, so this lookup cannot miss.
            if (contenders[lineId] != 1) continue;     // the same line is wanted by more payments → human
            pairs.Add(new AutoMatchPair(payId, lineId));
        }
        return pairs;
    }

    /// A stable key per statement line:
    /// date, collapsed description, normalized reference, credit amount and the occurrence index.
    public static string LineHash(DateOnly date, string description, string reference, decimal credit, int occurrence)
    {
        // Occurrence separates otherwise identical lines, such as two equal transfers on one day;
        // F2 fixes the amount text to two decimals.
        var raw = $"{date:yyyyMMdd}|{Collapse(description)}|{Normalise(reference)}|{credit:F2}|{occurrence}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }

    /// <summary>
    /// Any run of whitespace becomes one space, so spacing changes in the description do not change
    /// the hash.
    /// </summary>
    private static string Collapse(string s) =>
        string.Join(' ', (s ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
}
