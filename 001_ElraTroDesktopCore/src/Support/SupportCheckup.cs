/*
 * Turns a snapshot of gathered facts into an ordered list of check results, then reduces that list
 * to one overall status or a readable summary. CheckupFacts carries every input, including the
 * current time, so Evaluate reads no clock, disk or network itself. Evaluate always adds the
 * internet, server, clock, licence and company results in that order. It adds the sync, open-issue
 * and disk results only when their facts are present, judging each against the fixed thresholds on
 * SupportCheckup. Worst and Summary read only Status, Title and Detail from Evaluate's output.
 */
namespace ElraTro.Desktop.Core.Support;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The result of one check, with its severity and an optional suggested fix.
/// </summary>
public sealed record CheckResult(string Id, string Title, CheckStatus Status, string Detail, string? Fix = null);

/// <summary>
/// Status is free text that Evaluate matches by substring: "fail" or "error" marks a failed run,
/// "success" or "completed" a good one, and a status with none of these counts as neither.
/// </summary>
public sealed record SyncRun(DateTime StartUtc, string Status, string? Error);

/// <summary>
/// Everything the check-up looked at, so the rules are testable without a server or a clock.
/// </summary>
public sealed class CheckupFacts
{
    /// <summary>
    /// Defaults to true, so facts that never set it report the computer as connected.
    /// </summary>
    public bool Online { get; init; } = true;
    /// <summary>
    /// Null means the server was not checked (Skip), false means an error that ServerStatus and
    /// ServerError refine, and true means it answered.
    /// </summary>
    public bool? ServerOk { get; init; }
    /// <summary>
    /// Read only when ServerOk is false: 401, 402 and 403 get their own results, and 500 or above
    /// gets the restart advice.
    /// </summary>
    public int? ServerStatus { get; init; }
    /// <summary>
    /// Read only when ServerOk is true, and a null counts as 0 ms, which is Ok.
    /// </summary>
    public double? ServerMs { get; init; }
    public string? ServerError { get; init; }

    /// <summary>
    /// The message text treats a positive value as this computer being behind the server, and null
    /// gives a Skip result.
    /// </summary>
    public double? ClockSkewSeconds { get; init; }

    public bool? LicenseUsable { get; init; }
    public string? LicenseMessage { get; init; }
    /// <summary>
    /// Consulted only when the licence is usable: below 15 warns, and a negative value is reported
    /// as already expired.
    /// </summary>
    public int? LicenseDaysLeft { get; init; }

    public bool CompanyChosen { get; init; }
    public string? CompanyName { get; init; }

    /// <summary>Tally sync runs. Null or empty when there is no Tally to check.</summary>
    public IReadOnlyList<SyncRun>? TallyRuns { get; init; }
    /// <summary>
    /// Only a positive count adds a result.
    /// </summary>
    public int? TallyOpenIssues { get; init; }

    /// <summary>
    /// Null leaves out the disk result entirely.
    /// </summary>
    public double? FreeDiskGb { get; init; }

    /// <summary>
    /// Defaults to the time the facts object is built, and fixing it makes the sync ages computed
    /// in Evaluate repeatable.
    /// </summary>
    public DateTime NowUtc { get; init; } = DateTime.UtcNow;
}

public static class SupportCheckup
{
    /// <summary>
    /// Units are milliseconds, seconds, hours and GB. Each bound is inclusive for the worse status:
    /// exactly 1500 ms warns and exactly 5000 ms fails.
    /// </summary>
    const double SlowMs = 1500;
    const double VerySlowMs = 5000;
    const double SkewWarnS = 2 * 60;
    const double SkewFailS = 10 * 60;
    const double StaleSyncHours = 24;
    const double LowDiskGb = 5;
    const double CriticalDiskGb = 1;

    public static List<CheckResult> Evaluate(CheckupFacts f)
    {
        var results = new List<CheckResult>();

        results.Add(f.Online
            ? new CheckResult("internet", "Internet / network", CheckStatus.Ok, "This computer is connected.")
            : new CheckResult("internet", "Internet / network", CheckStatus.Fail,
                "This computer is offline.",
                "Check the Wi-Fi or network cable, then run the check-up again."));

        if (f.ServerOk is null)
        {
            results.Add(new CheckResult("server", "ERP server", CheckStatus.Skip, "Not checked."));
        }
        else if (f.ServerOk == true)
        {
            // The thresholds compare the unrounded value, so 1499.6 ms shows as "1500 ms" yet
            // stays Ok.
            var ms = f.ServerMs ?? 0;
            results.Add(new CheckResult("server", "ERP server",
                ms >= VerySlowMs ? CheckStatus.Fail : ms >= SlowMs ? CheckStatus.Warn : CheckStatus.Ok,
                $"Answered in {Math.Round(ms, MidpointRounding.AwayFromZero)} ms.",
                ms >= SlowMs
                    ? "The server is answering slowly: check the network to the server computer and close other heavy programs on it."
                    : null));
        }
        else
        {
            // Every branch keeps the id "server", even when the title becomes "Sign-in". A 403
            // still counts as reachable, so it is Ok. A null status gives "could not be reached",
            // with ServerError appended in brackets when it has text.
            results.Add(f.ServerStatus switch
            {
                401 => new CheckResult("server", "Sign-in", CheckStatus.Fail,
                    "Your session has ended.", "Sign out and sign in again."),
                403 => new CheckResult("server", "ERP server", CheckStatus.Ok, "The server is reachable."),
                402 => new CheckResult("server", "ERP server", CheckStatus.Fail,
                    "The server is locked by the licence.", "See the licence check below."),
                _ => new CheckResult("server", "ERP server", CheckStatus.Fail,
                    f.ServerStatus is int c ? $"The server answered with an error ({c})."
                        : "The server could not be reached" + (string.IsNullOrWhiteSpace(f.ServerError) ? "." : $" ({f.ServerError})."),
                    f.ServerStatus is >= 500
                        ? "Restart the ERP server service (or the server computer). If it keeps happening, chat with support - they can see the error."
                        : "Check that the server computer is on and connected, and that this computer is on the same network / VPN."),
            });
        }

        if (f.ClockSkewSeconds is double skew)
        {
            var abs = Math.Abs(skew);
            // Rounds half away from zero: a skew of -150 s is 2.5 minutes, so it shows "3
            // minute(s) ahead of" with Warn, because 150 is at least 120 but below 600.
            var mins = (int)Math.Round(abs / 60, MidpointRounding.AwayFromZero);
            results.Add(abs < SkewWarnS
                ? new CheckResult("clock", "Date and time", CheckStatus.Ok, "This computer's clock matches the server.")
                : new CheckResult("clock", "Date and time", abs >= SkewFailS ? CheckStatus.Fail : CheckStatus.Warn,
                    $"This computer's clock is {(mins >= 1 ? $"{mins} minute(s)" : $"{Math.Round(abs, MidpointRounding.AwayFromZero)} seconds")} {(skew > 0 ? "behind" : "ahead of")} the server.",
                    "Set the date, time and time zone to automatic in Windows settings. A wrong clock signs you out, rejects OTPs and puts wrong dates on bills."));
        }
        else
        {
            results.Add(new CheckResult("clock", "Date and time", CheckStatus.Skip, "Could not compare with the server."));
        }

        // Order matters: an unusable licence fails whatever LicenseDaysLeft says, and the days are
        // only checked for a usable one.
        if (f.LicenseUsable is null)
        {
            results.Add(new CheckResult("license", "Licence", CheckStatus.Skip, "Could not read the licence."));
        }
        else if (f.LicenseUsable == false)
        {
            // A blank licence message is replaced by a generic sentence.
            results.Add(new CheckResult("license", "Licence", CheckStatus.Fail,
                string.IsNullOrWhiteSpace(f.LicenseMessage) ? "The licence is not active." : f.LicenseMessage!,
                "Renew or re-activate the licence (About › Licence), or call ElraTro support."));
        }
        else if (f.LicenseDaysLeft is int days && days < 15)
        {
            // A value of 0 reads "expires in 0 day(s)", and -1 reads "has expired".
            results.Add(new CheckResult("license", "Licence", CheckStatus.Warn,
                days >= 0 ? $"The licence expires in {days} day(s)." : "The licence has expired.",
                "Renew it in time so billing is never stopped."));
        }
        else
        {
            results.Add(new CheckResult("license", "Licence", CheckStatus.Ok, "Active."));
        }

        results.Add(f.CompanyChosen
            ? new CheckResult("company", "Company", CheckStatus.Ok,
                string.IsNullOrWhiteSpace(f.CompanyName) ? "A company is open." : $"Working in {f.CompanyName}.")
            : new CheckResult("company", "Company", CheckStatus.Warn,
                "No company is open, so masters, vouchers and reports are empty.",
                "Open the company you want to work in (Company › Select Company)."));

        // A null or empty list adds no sync result at all.
        if (f.TallyRuns is { Count: > 0 } runs)
        {
            var last = runs.OrderByDescending(x => x.StartUtc).First();
            var lastGood = runs.Where(x => x.Status.Contains("success", StringComparison.OrdinalIgnoreCase)
                                        || x.Status.Contains("completed", StringComparison.OrdinalIgnoreCase))
                               .OrderByDescending(x => x.StartUtc).FirstOrDefault();
            // A failed latest run wins over everything else, even when a good run finished minutes
            // earlier.
            if (last.Status.Contains("fail", StringComparison.OrdinalIgnoreCase)
                || last.Status.Contains("error", StringComparison.OrdinalIgnoreCase))
            {
                results.Add(new CheckResult("tally", "Tally sync", CheckStatus.Fail,
                    "The last sync failed" + (string.IsNullOrWhiteSpace(last.Error) ? "." : $": {last.Error}"),
                    "Open Tally with the company loaded, check the Tally sync tray on that computer shows Connected, then sync again."));
            }
            else if (lastGood is null || (f.NowUtc - lastGood.StartUtc).TotalHours > StaleSyncHours)
            {
                // Warns when no run ever succeeded, or when the latest good run is more than 24
                // hours old. Exactly 24 hours is not stale, and a 30.5-hour gap shows as "31
                // hours".
                results.Add(new CheckResult("tally", "Tally sync", CheckStatus.Warn,
                    lastGood is null
                        ? "No sync has succeeded yet."
                        : $"No successful sync for {Math.Round((f.NowUtc - lastGood.StartUtc).TotalHours, MidpointRounding.AwayFromZero)} hours.",
                    "Check that the Tally sync tray is running on the Tally computer and Tally is open."));
            }
            else
            {
                // Math.Max clamps to 0 when the good run's start lies after NowUtc.
                results.Add(new CheckResult("tally", "Tally sync", CheckStatus.Ok,
                    $"Last synced {Math.Max(0, Math.Round((f.NowUtc - lastGood.StartUtc).TotalMinutes, MidpointRounding.AwayFromZero))} minute(s) ago."));
            }
        }

        if (f.TallyOpenIssues is int issues && issues > 0)
        {
            results.Add(new CheckResult("tally-issues", "Tally reconcile issues", CheckStatus.Warn,
                $"{f.TallyOpenIssues} difference(s) between Tally and ElraTro are waiting.",
                "Open Tally › Reconcile Issues and resolve, keep, cancel or delete each one."));
        }

        if (f.FreeDiskGb is double free)
        {
            // 5 GB or more is Ok, from 1 up to 5 GB warns, and below 1 GB fails. The one-decimal
            // text can read "5.0 GB" for 4.96 while still warning.
            results.Add(free >= LowDiskGb
                ? new CheckResult("disk", "This computer's disk", CheckStatus.Ok, $"{free:0.0} GB free.")
                : new CheckResult("disk", "This computer's disk", free >= CriticalDiskGb ? CheckStatus.Warn : CheckStatus.Fail,
                    $"Only {free:0.0} GB free.",
                    free >= CriticalDiskGb
                        ? "Free some disk space (old backups, downloads)."
                        : "Free disk space now (old backups, downloads): a full disk stops backups and can damage data."));
        }

        return results;
    }

    /// <summary>The worst status found, or Ok when nothing is wrong.</summary>
    public static CheckStatus Worst(IEnumerable<CheckResult> results)
    {
        // Materialised once because it is scanned twice. Skip counts as neither Warn nor Fail, so
        // an empty or all-Skip list gives Ok.
        var list = results.ToList();
        return list.Any(x => x.Status == CheckStatus.Fail) ? CheckStatus.Fail
            : list.Any(x => x.Status == CheckStatus.Warn) ? CheckStatus.Warn
            : CheckStatus.Ok;
    }

    /// <summary>One readable line per check.</summary>
    public static string Summary(IEnumerable<CheckResult> results) =>
        "Check-up results:\n" + string.Join("\n", results.Select(x =>
            $"- {x.Title}: {x.Status switch { CheckStatus.Ok => "OK", CheckStatus.Warn => "WARNING", CheckStatus.Fail => "PROBLEM", _ => "not checked" }} - {x.Detail}"));
}
