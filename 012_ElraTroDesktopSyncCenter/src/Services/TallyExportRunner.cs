/*
 * Fetches the branch's export list from HQ, selects the due exports (or every export when runAll
 * is set), loads each one into the local Tally through RunOneAsync and posts the outcome back to
 * HQ. The list of companies open in Tally is read once, before the first selected export, and
 * reused for the rest of the run. For each target company, masters are imported before vouchers,
 * and the counts are summed over all parts and targets. ListAsync only formats HQ's list into
 * display rows.
 */
using BranoRel.Application.Features.TallyImport.AutoExport;

namespace ElraTro.Desktop.SyncCenter.Services;

/// Runs HQ's scheduled Tally export list in the desktop app. The HQ server cannot reach the
/// branch's Tally, so this client fetches each export from HQ, loads it into the local Tally
/// and reports the result back.
public sealed class TallyExportRunner
{
    public static async Task<RunSummary> RunAsync(SyncCenterSettings settings, string tallyUrl,
        bool runAll, CancellationToken ct = default)
    {
        // This client gets a ten-minute timeout, unlike the one in ListAsync; it carries every
        // export download and result report of the run.
        using var hq = new HqClient(settings.HqUrl,
            settings.HqCompanyId, settings.CredentialId, settings.UnprotectSecret(),
            TimeSpan.FromMinutes(10));
            var exports = await hq.GetTallyExportsAsync(settings.BranchId, ct);
            var messages = new List<string>();
            var ran = 0;
            var failed = 0;
            // With no exports at all, the summary has no rows and Tally is never contacted.
            if (exports.Count == 0) return new RunSummary(0, 0, messages, []);

            using var tally = new TallyLoader(tallyUrl);
            List<string>? open = null;
            string? tallyProblem = null; // checked once per run

            foreach (var e in exports.Where(x => runAll || x.Due))
            {
                // After the first call, either open holds the company list or tallyProblem holds
                // the error, so Tally is queried at most once per run; if no export is selected it
                // is never queried.
                if (open is null && tallyProblem is null)
                {
                    (open, tallyProblem) = await tally.GetOpenCompaniesAsync(ct);
                }
                ran++;
                bool ok;
                string message;
                int created, altered, errors;
                bool mastersSent;
                // When Tally could not be queried, every selected export is reported as failed
                // with that same message and zero counts.
                if (tallyProblem is not null)
                {
                    ok = false;
                    message = tallyProblem;
                    created = altered = errors = 0;
                    mastersSent = false;
                }
                else
                {
                    (ok, message, created, altered, errors, mastersSent) =
                        await RunOneAsync(hq, tally, settings.BranchId, e, open!, ct);
                }
                if (!ok) failed++;
                messages.Add($"{e.Name}: {message}");
                try
                {
                    await hq.ReportTallyExportAsync(settings.BranchId, e.Id,
                        new DeviceTallyExportResultRequest(ok, message, created, altered, errors,
                            mastersSent, Environment.MachineName), ct);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                {
                    // A failed report is only noted in the messages; the export's own success or
                    // failure is already counted, and the loop moves on.
                    messages.Add($"{e.Name}: the result could not be sent to HQ ({ex.Message}).");
                }
            }

            // Fetched again after reporting, so the returned rows reflect the results just sent.
            var refreshed = await hq.GetTallyExportsAsync(settings.BranchId, ct);
            return new RunSummary(ran, failed, messages, refreshed.Select(Row).ToList());
    }

    public static async Task<List<TallyExportRow>> ListAsync(SyncCenterSettings settings, CancellationToken ct = default)
    {
        using var hq = new HqClient(settings.HqUrl,
            settings.HqCompanyId, settings.CredentialId, settings.UnprotectSecret());
            return (await hq.GetTallyExportsAsync(settings.BranchId, ct)).Select(Row).ToList();
    }

    /// <summary>
    /// The interval is shown in hours only for whole hours: 120 gives "2 h", 90 gives "90 min". A
    /// null LastRunOk means there is no result yet, shown as "Run requested" or "Waiting".
    /// </summary>
    private static TallyExportRow Row(DeviceTallyExportDto e) => new(
        e.Name,
        string.Join(", ", e.Targets.Select(t => t.TallyCompanyName)),
        e.IntervalMinutes >= 60 && e.IntervalMinutes % 60 == 0
            ? $"{e.IntervalMinutes / 60} h" : $"{e.IntervalMinutes} min",
        e.LastRunAtUtc?.ToLocalTime().ToString("dd-MM-yyyy HH:mm") ?? "Not yet",
        e.LastRunOk is null
            ? (e.RunRequested ? "Run requested" : "Waiting")
            : (e.LastRunOk == true ? $"✓ {e.LastMessage ?? "Loaded"}" : $"✗ {e.LastMessage ?? "Failed"}"));

    private static async Task<(bool Ok, string Message, int Created, int Altered, int Errors,
        bool MastersSent)> RunOneAsync(
        HqClient hq, TallyLoader tally, Guid branchId, DeviceTallyExportDto e, List<string> open, CancellationToken ct)
    {
            var created = 0;
            var altered = 0;
            var errors = 0;
            var vouchers = 0;
            var mastersSent = true;
            var problems = new List<string>();

            foreach (var target in e.Targets)
            {
                // Company names match case-insensitively. A target that is not open counts as one
                // error and is skipped, so the remaining targets still load.
                if (!open.Contains(target.TallyCompanyName, StringComparer.OrdinalIgnoreCase))
                {
                    problems.Add($"Tally company \"{target.TallyCompanyName}\" is not open in Tally - "
                        + "create or open it (Alt+F3) and it loads at the next run.");
                    errors++;
                    mastersSent = false;
                    continue;
                }

                try
                {
                    // Masters first, one part at a time, each part its own import.
                    var masters = await hq.GetTallyExportDataAsync(branchId, e.Id, "masters", target.BranchId, ct);
                    foreach (var part in masters.Parts)
                    {
                        var outcome = await tally.ImportAsync(part, ct);
                        created += outcome.Created;
                        altered += outcome.Altered;
                        errors += outcome.Errors;
                        // At most three problem lines are kept per imported part, each prefixed
                        // with the company name.
                        problems.AddRange(outcome.Problems.Take(3).Select(p => $"{target.TallyCompanyName}: {p}"));
                    }
                    var vouchersExport = await hq.GetTallyExportDataAsync(branchId, e.Id, "vouchers", target.BranchId, ct);
                    // The voucher count comes from HQ's export, not from Tally's import outcome,
                    // so it shows what was sent.
                    vouchers += vouchersExport.Vouchers;
                    foreach (var part in vouchersExport.Parts)
                    {
                        var outcome = await tally.ImportAsync(part, ct);
                        created += outcome.Created;
                        altered += outcome.Altered;
                        errors += outcome.Errors;
                        problems.AddRange(outcome.Problems.Take(3).Select(p => $"{target.TallyCompanyName}: {p}"));
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                {
                    // A network failure or timeout abandons the rest of this target and adds one
                    // error; other exception types are not caught here.
                    problems.Add($"{target.TallyCompanyName}: {ex.Message}");
                    errors++;
                    mastersSent = false;
                }
            }

            var ok = errors == 0;
            // The run counts as up to date only when nothing was sent, created or altered.
            var message = vouchers == 0 && created == 0 && altered == 0
                ? "Up to date - nothing new to load."
                : $"Loaded into Tally: {created} created, {altered} updated ({vouchers} voucher(s) sent).";
            // For example, with 2 errors and problems [A, A, B], the message ends "2 problem(s): A
            // | B". Only the first three distinct problems are shown, but the count covers every
            // error.
            var full = ok ? message
                : $"{message} {errors} problem(s): {string.Join(" | ", problems.Distinct().Take(3))}";

        // MastersSent is true only when every target was reached and the whole export finished
        // with no errors.
        return (ok, full, created, altered, errors, mastersSent && ok);
    }

    public sealed record RunSummary(int Ran, int Failed, List<string> Messages, List<TallyExportRow> Rows);
}
