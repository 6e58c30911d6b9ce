namespace BranoRel.Application.Features.BranchSync.RestoreCheck;

/// <summary>A voucher the restore would act on or set aside - worth a look first.</summary>
/// <param name="Kind">"Missing here" | "Deleted after backup" | "Older version here" | "Changed at both ends" | "HQ copy older" | "Not at HQ"</param>
/// <param name="Label">How the voucher reads here - the copy on this PC if there is one, otherwise HQ's.</param>
public sealed record RestoreFinding(
    string Kind,
    Guid VoucherId,
    string Label,
    DateOnly? VoucherDate,
    decimal  Amount,
    string   Action);

/// <summary>
/// What restoring this PC from <c>GET /api/v1/device/restore-manifest</c> would do to its
/// ledger - decided entirely on this PC, off the rows it already has.
/// <paramref name="Findings"/> names the vouchers behind the lists, one finding per action.
/// </summary>
public sealed record RestorePlan(
    IReadOnlyList<Guid> Download,
    IReadOnlyList<Guid> DeleteHere,
    IReadOnlyList<Guid> Resend,
    IReadOnlyList<Guid> Supersede,
    IReadOnlyList<RestoreFinding> Findings)
{
    /// <summary>
    /// Findings are not checked here, so a plan can report nothing to do while still holding
    /// "Changed at both ends" findings.
    /// </summary>
    public bool NothingToDo =>
        Download.Count == 0 && DeleteHere.Count == 0 && Resend.Count == 0 && Supersede.Count == 0;
}

/// <summary>
/// Works out what a restore would do to each voucher, comparing HQ's manifest with the
/// ledger on this PC.
/// </summary>
public static class RestorePlanner
{
    /// <param name="hqItems">HQ's manifest of this PC's vouchers.</param>
    /// <param name="local">The ledger as it stands, deletions included.</param>
    /// <param name="eventsWrittenHere">Ids of the outbox events this PC wrote.</param>
    /// <param name="unsentChangeHereAt">Every voucher changed or deleted here and not yet sent, mapped to when that happened.</param>
    public static RestorePlan Plan(
        IReadOnlyCollection<RestoreManifestItemDto> hqItems,
        IReadOnlyDictionary<Guid, LocalVoucherState> local,
        IReadOnlySet<Guid> eventsWrittenHere,
        IReadOnlyDictionary<Guid, DateTimeOffset> unsentChangeHereAt)
    {
        var download = new List<Guid>();
        var deleteHere = new List<Guid>();
        var resend = new List<Guid>();
        var supersede = new List<Guid>();
        var findings = new List<RestoreFinding>();

        var hqIds = new HashSet<Guid>();
        foreach (var hq in hqItems)
        {
            hqIds.Add(hq.VoucherId);
            local.TryGetValue(hq.VoucherId, out var here);
            var live = here is { IsDeleted: false };

            // Being in this map is what makes a voucher "carried"; a voucher changed here but
            // already sent is treated as having nothing pending.
            var carried = unsentChangeHereAt.TryGetValue(hq.VoucherId, out var changeAt);
            var label = here?.Label ?? Label(hq);
            // HQ's date is preferred; the local date only fills in when HQ's manifest has none.
            var date = hq.VoucherDate ?? here?.VoucherDate;

            // HQ's copy was not written by this PC.
            if (!eventsWrittenHere.Contains(hq.SourceEventId))
            {
                // The strict ">" means a local change stamped exactly at HQ's receipt time counts
                // as older and is superseded by HQ's copy; only a later change wins.
                if (carried && changeAt > hq.ReceivedAtUtc)
                {
                    // A change made here after HQ received its copy is kept and goes to HQ.
                    findings.Add(new RestoreFinding(
                        "Changed at both ends", hq.VoucherId, label, date,
                        here?.DebitTotal ?? hq.DebitTotal,
                        "Changed here after HQ received its copy - this PC's newer version is kept and sent to HQ."));
                }
                else
                {
                    // Superseding happens before the deleted/missing/fingerprint checks, so the
                    // unsent change is given up even when HQ's copy matches the row here and
                    // nothing is downloaded.
                    if (carried)
                        // The older unsent change here gives way to HQ's copy.
                        supersede.Add(hq.VoucherId);

                    // A voucher deleted at HQ that is already deleted or absent here needs
                    // nothing, so it produces no finding.
                    if (hq.IsDeleted)
                    {
                        // Deleted at HQ: the live row here goes too.
                        if (live)
                        {
                            deleteHere.Add(hq.VoucherId);
                            findings.Add(new RestoreFinding(
                                "Deleted after backup", hq.VoucherId, label, date,
                                here!.DebitTotal,
                                "Deleted after the backup was taken - deleted here too."));
                        }
                    }
                    else if (!live)
                    {
                        // Live at HQ but absent or deleted here: downloaded from HQ.
                        download.Add(hq.VoucherId);
                        // The label comes from HQ's copy, since the row here is absent or deleted.
                        findings.Add(new RestoreFinding(
                            "Missing here", hq.VoucherId, Label(hq), date, hq.DebitTotal,
                            here is { IsDeleted: true }
                                ? "Deleted here, but restored at HQ after the backup - put back from HQ."
                                : "Saved after the backup was taken - downloaded from HQ."));
                    }
                    else if (!string.Equals(here!.Fingerprint, hq.Fingerprint, StringComparison.Ordinal))
                    {
                        // HQ holds a later version of the voucher.
                        download.Add(hq.VoucherId);
                        findings.Add(new RestoreFinding(
                            "Older version here", hq.VoucherId, label, date, hq.DebitTotal,
                            "Edited after the backup was taken - HQ's later version put back."));
                    }
                }
            }
            else if (!carried)
            {
                // HQ's copy came from this PC, and nothing is left unsent here.
                if (hq.IsDeleted)
                {
                    if (live)
                    {
                        resend.Add(hq.VoucherId);
                        findings.Add(new RestoreFinding(
                            "HQ copy older", hq.VoucherId, label, date,
                            here!.DebitTotal,
                            "Deleted at HQ but present here - this PC's version is sent to HQ again."));
                    }
                }
                else if (here is null)
                {
                    download.Add(hq.VoucherId);
                    findings.Add(new RestoreFinding(
                        "Missing here", hq.VoucherId, Label(hq), date, hq.DebitTotal,
                        "Missing here although this PC had sent it - downloaded from HQ."));
                }
                else if (!live)
                {
                    // The row exists but is deleted here, so the amount shown is HQ's, while the
                    // action resends the deletion.
                    resend.Add(hq.VoucherId); // the deletion here goes to HQ again
                    findings.Add(new RestoreFinding(
                        "HQ copy older", hq.VoucherId, label, date, hq.DebitTotal,
                        "Deleted here but still live at HQ - the deletion is sent to HQ again."));
                }
                else if (!string.Equals(here.Fingerprint, hq.Fingerprint, StringComparison.Ordinal))
                {
                    resend.Add(hq.VoucherId); // HQ's copy is stale; resend
                    findings.Add(new RestoreFinding(
                        "HQ copy older", hq.VoucherId, label, date, here.DebitTotal,
                        "HQ's copy is older than this PC's - this PC's version is sent again."));
                }
            }
        }

        // What HQ does not have from this PC, and is not already waiting in the outbox, goes out again.
        foreach (var l in local.Values)
            if (!l.IsDeleted && !hqIds.Contains(l.VoucherId) && !unsentChangeHereAt.ContainsKey(l.VoucherId))
            {
                resend.Add(l.VoucherId);
                findings.Add(new RestoreFinding(
                    "Not at HQ", l.VoucherId, l.Label, l.VoucherDate, l.DebitTotal,
                    "Not at HQ - sent to HQ again."));
            }

        // A voucher id may appear in both Supersede and Download or DeleteHere, because a
        // superseded change is followed by HQ's version being applied.
        return new RestorePlan(download, deleteHere, resend, supersede, findings);
    }

    /// <summary>Month buckets at both ends - what the screen puts beside one another.</summary>
    public static List<RestoreMonthRow> CompareMonths(
        IEnumerable<RestoreManifestItemDto> hqItems, IEnumerable<LocalVoucherState> local)
    {
        // Deleted vouchers and vouchers without a date are left out at both ends; local rows
        // without a fingerprint are dropped too, since a digest cannot be built without one.
        var hq = RestoreBuckets.Build(hqItems
            .Where(i => !i.IsDeleted && i.VoucherDate.HasValue)
            .Select(i => (i.VoucherDate!.Value, i.DebitTotal, i.Fingerprint)))
            .ToDictionary(b => b.Month);

        var here = RestoreBuckets.Build(local
            .Where(l => !l.IsDeleted && l.VoucherDate.HasValue && l.Fingerprint is not null)
            .Select(l => (l.VoucherDate!.Value, l.DebitTotal, l.Fingerprint!)))
            .ToDictionary(b => b.Month);

        // Months come as strings and are sorted ordinally, so the keys sort in calendar order only
        // if RestoreBuckets formats them with fixed-width, year-first digits.
        return hq.Keys.Union(here.Keys)
            .OrderBy(m => m, StringComparer.Ordinal)
            .Select(m =>
            {
                hq.TryGetValue(m, out var a);
                here.TryGetValue(m, out var b);
                // A month that exists at only one end reports zero count and amount for the other
                // end and never matches.
                return new RestoreMonthRow(m,
                    a?.Count ?? 0, b?.Count ?? 0, a?.DebitTotal ?? 0, b?.DebitTotal ?? 0,
                    a is not null && b is not null && a.Digest == b.Digest);
            })
            .ToList();
    }

    public static string Label(RestoreManifestItemDto hq) =>
        // Without a number, part of the id tells vouchers of the same type apart.
        string.IsNullOrWhiteSpace(hq.VoucherNumber)
            ? $"{hq.VoucherTypeName} (id {hq.VoucherId.ToString()[..8]})"
            : $"{hq.VoucherTypeName} {hq.VoucherNumber}".Trim();
}

public sealed record RestoreMonthRow(
    string Month,
    int HqCount,
    int HereCount,
    decimal HqAmount,
    decimal HereAmount,
    bool Matches);
