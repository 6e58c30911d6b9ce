/*
 * Classifies why the HQ hub refused this branch and turns it into an HqAuthProblem with a title, a
 * reason, numbered steps, the one dialog fix and HQ's own wording. Token refusals and forbidden
 * answers go through KindFrom, which trusts HQ's machine code first and falls back to matching
 * HQ's English wording. Build then picks the texts for that kind. Rejected access keys, unreadable
 * branch keys and non-HQ answers have their own factories that build the problem directly. The two
 * shared step texts keep the re-enrolment instructions identical wherever a new code is needed,
 * and Summary and Details flatten any problem for short display and for the event log.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace ElraTro.Desktop.Core.Sync;

/// <summary>
/// One classification of a failure that makes the HQ hub refuse the request.
/// </summary>
public sealed record HqAuthProblem(
    HqAuthProblemKind Kind,
    string Title,
    string Reason,
    IReadOnlyList<string> Steps,
    HqAuthFix Fix,
    string? HqMessage = null)
{
    /// <summary>
    /// Only the first step is appended, so a problem with no steps yields just title and reason; a
    /// CredentialNotRecognised problem, for example, ends with the HQ enrol-device step.
    /// </summary>
    public string Summary => Title + ". " + Reason + (Steps.Count > 0 ? " To fix: " + Steps[0] : string.Empty);

    /// <summary>
    /// The text for the event log and the copy button: plain and complete, so it can be sent
    /// to whoever has to act without seeing this screen.
    /// </summary>
    public string Details(string? branchCode, Guid credentialId, string? hqUrl, string computer, DateTimeOffset at)
    {
        var lines = new List<string>
        {
            "ElraTro Sync Center - connection problem",
            "Problem: " + Title,
            "Reason: " + Reason
        };
        // The HQ line is printed only when it has visible text; for TokenRejected it holds the
        // text ErrorDescription produced.
        if (!string.IsNullOrWhiteSpace(HqMessage)) lines.Add("HQ said: " + HqMessage);
        lines.Add("Branch: " + (branchCode ?? "-"));
        // Missing values print as "-" so every line is always present; Guid.Empty counts as no
        // device ID.
        lines.Add("Device ID: " + (credentialId == Guid.Empty ? "-" : credentialId.ToString()));
        lines.Add("HQ address: " + (hqUrl ?? "-"));
        lines.Add("Computer: " + computer);
        // Day first, 24-hour time and the UTC offset, so the time reads the same whatever the
        // reader's time zone.
        lines.Add($"Time: {at:dd-MM-yyyy HH:mm:ss zzz}");
        lines.Add("What to do:");
        // Steps are numbered from 1 and indented under "What to do:".
        for (var i = 0; i < Steps.Count; i++) lines.Add($"  {i + 1}. {Steps[i]}");
        return string.Join(Environment.NewLine, lines);
    }
}

/// <summary>
/// Turns what a failing hub token request reveals into a <see cref="HqAuthProblem"/> the
/// user can act on.
/// </summary>
public static class HqAuthDiagnosis
{
    // The codes HQ answers in its 401/403 bodies.
    public const string CodeUnknown = "BRANCH_CREDENTIAL_UNKNOWN";
    public const string CodeRevoked = "BRANCH_DEVICE_REVOKED";
    public const string CodeMissing = "BRANCH_MISSING";
    public const string CodeInactive = "BRANCH_INACTIVE";

    /// <summary>
    /// Used by every problem whose fix is re-enrolment, and also by NotErpServer and the
    /// AccessDenied fallback, so the instructions read the same everywhere.
    /// </summary>
    private const string NewCodeStep = "At HQ, open the web app > Branches > select this branch > Enrol device, and note the 6-digit code (valid 15 minutes).";
    private const string ReconnectStep = "Here: Connection to HQ > \"Reconnect with a new code\", type the code and click Reconnect. Unsent vouchers are kept and sent after reconnecting.";

    /// <summary>
    /// hqAnswered tells whether the response carried HQ's own reply; it only matters when neither
    /// the code nor the wording identifies a kind.
    /// </summary>
    public static HqAuthProblem ForTokenRefusal(HttpStatusCode status, string? code, string? detail, bool hqAnswered)
    {
        var kind = KindFrom(code, detail);
        // A 401 that never came from HQ's hub (no HQ wording) is not an auth verdict at all.
        if (kind is null && status == HttpStatusCode.Unauthorized && !hqAnswered)
            return NotErpServer(status);

        // With HQ's reply but no recognised code, a 401 means HQ does not know the key; any other
        // status, such as a 403 with an unrecognised code, becomes AccessDenied.
        return Build(kind ?? (status == HttpStatusCode.Unauthorized
            ? HqAuthProblemKind.CredentialNotRecognised
            : HqAuthProblemKind.AccessDenied), detail);
    }

    /// <summary>
    /// HQ issued an access key to this branch, but then refused it on the company's own hub
    /// endpoints. The key is accepted here and refused there, so this is a problem on HQ's
    /// side - and telling this branch to reconnect would be wrong and useless.
    /// </summary>
    public static HqAuthProblem ForTokenRejected(string? wwwAuthenticate, TimeSpan? clockDifference)
    {
        var reason = ErrorDescription(wwwAuthenticate);
        var steps = new List<string>
        {
            "Ask the HQ IT person to check that the HQ server uses one fixed security key (Jwt:SigningKey in appsettings) - it must not change on restart, and every HQ server behind the same address must use the same key.",
            "Ask them to check the HQ server's date, time and time zone.",
            "Then click \"Test connection\" here. Nothing needs to be re-entered on this PC."
        };
        // Only a skew of five minutes or more either way adds the clock step, and it goes first;
        // positive means this PC is ahead, e.g. +150 minutes reads "2.5 hours ahead of HQ".
        if (clockDifference is { } d && Math.Abs(d.TotalMinutes) >= 5)
            steps.Insert(0, $"This PC's clock is {FormatDifference(d)} {(d > TimeSpan.Zero ? "ahead of" : "behind")} HQ. Correct the date, time and time zone of this PC (Windows Settings > Time & language), then test again.");

        // The humanised description goes into both the reason sentence and HqMessage, so Details
        // repeats it under "HQ said:".
        return new HqAuthProblem(
            HqAuthProblemKind.TokenRejected,
            "HQ refused its own access key",
            "HQ checked this PC's branch key and issued an access key, but then did not accept it"
            + (reason is null ? "." : $" ({reason}).")
            + " This is a setting on the HQ server (its security key or clock), not a problem with this branch's enrolment.",
            steps,
            HqAuthFix.TestAgain,
            reason);
    }

    /// <summary>
    /// Unlike ForTokenRefusal this never concludes NotErpServer: an unrecognised code or wording is
    /// reported as AccessDenied.
    /// </summary>
    public static HqAuthProblem ForForbidden(string? code, string? detail)
        => Build(KindFrom(code, detail) ?? HqAuthProblemKind.AccessDenied, detail);

    public static HqAuthProblem SecretUnreadable(string? enrolledOnMachine, string thisMachine)
    {
        // A blank recorded machine name, or one equal to this one ignoring case, means the same
        // computer, so the Windows installation must have changed; otherwise both names are shown.
        var reason = string.IsNullOrWhiteSpace(enrolledOnMachine) || string.Equals(enrolledOnMachine, thisMachine, StringComparison.OrdinalIgnoreCase)
            ? "The branch key is locked to the Windows installation it was made on, and Windows on this PC was re-installed or changed since then."
            : $"This Sync Center was connected on computer '{enrolledOnMachine}'. Its branch key is locked to that computer and cannot be used on '{thisMachine}'.";
        return new HqAuthProblem(
            HqAuthProblemKind.SecretUnreadable,
            "This PC cannot read its branch key",
            reason,
            new[] { NewCodeStep, ReconnectStep },
            HqAuthFix.Reconnect);
    }

    /// <summary>
    /// Casting the status prints its number beside the enum name, e.g. "401 Unauthorized".
    /// </summary>
    public static HqAuthProblem NotErpServer(HttpStatusCode status)
        => new(
            HqAuthProblemKind.NotErpServer,
            "The HQ address does not lead to ElraTro HQ",
            $"The address answered \"{(int)status} {status}\" without an ElraTro reply: a proxy, firewall, web page or another program at that address asked for a login.",
            new[]
            {
                "Open the HQ address in a browser on this PC: it must show the ElraTro sign-in page. Ask HQ for the right address if it does not.",
                "If a proxy or firewall asks for a login, ask the IT person to let this PC reach the HQ address directly.",
                "If the address changed: " + NewCodeStep,
                ReconnectStep + " Enter the corrected HQ address there."
            },
            HqAuthFix.CheckAddress);

    private static HqAuthProblem Build(HqAuthProblemKind kind, string? detail)
    {
        // Blank detail becomes null so the texts fall back to their own wording and HqMessage
        // stays empty.
        var hq = string.IsNullOrWhiteSpace(detail) ? null : detail.Trim();
        // Any kind without its own arm lands on the last arm, which always reports AccessDenied
        // and uses HQ's trimmed detail as the reason when there is one.
        return kind switch
        {
            HqAuthProblemKind.CredentialNotRecognised => new HqAuthProblem(
                kind,
                "HQ does not recognise this PC's branch key",
                "HQ has no record of the key this PC uses. This happens when the device was deleted at HQ, the HQ database was replaced or restored from an older backup, the HQ address now points to a different HQ server or company, or this Sync Center's database was copied from another branch.",
                new[] { NewCodeStep, ReconnectStep },
                HqAuthFix.Reconnect,
                hq),

            HqAuthProblemKind.DeviceRevoked => new HqAuthProblem(
                kind,
                "This PC was disconnected at HQ",
                "An HQ manager revoked this branch device" + RevocationReason(detail) + ".",
                new[] { "Ask HQ why the device was revoked (web app > Branches > select this branch > Devices).", NewCodeStep, ReconnectStep },
                HqAuthFix.Reconnect,
                hq),

            HqAuthProblemKind.BranchInactive => new HqAuthProblem(
                kind,
                "This branch is switched off at HQ",
                "HQ has paused this branch (suspended, not yet activated or closed)"
                + (hq is null ? "." : ": " + hq) + " The branch key is still valid - nothing has to be re-entered here.",
                new[] { "Ask HQ to activate the branch again (web app > Branches > select this branch > Activate).", "Then click \"Test connection\" here - syncing continues by itself. Billing is not affected meanwhile; vouchers wait to be sent." },
                HqAuthFix.TestAgain,
                hq),

            HqAuthProblemKind.BranchMissing => new HqAuthProblem(
                kind,
                "This branch no longer exists at HQ",
                "HQ deleted the branch this PC was connected to.",
                new[] { "Ask HQ to create the branch again (web app > Branches > New branch).", NewCodeStep, ReconnectStep },
                HqAuthFix.Reconnect,
                hq),

            _ => new HqAuthProblem(
                HqAuthProblemKind.AccessDenied,
                "HQ refused this request",
                hq ?? "HQ did not allow this branch to do this.",
                new[] { "Ask HQ to check this branch and its device (web app > Branches > select this branch > Devices).", "Then click \"Test connection\" here. If HQ says the device must be enrolled again: " + NewCodeStep },
                HqAuthFix.TestAgain,
                hq)
        };
    }

    private static HqAuthProblemKind? KindFrom(string? code, string? detail)
    {
        // Codes are matched exactly and case-sensitively, and a known code wins over the wording;
        // a null or unknown code falls through to the wording.
        return code switch
        {
            CodeUnknown => HqAuthProblemKind.CredentialNotRecognised,
            CodeRevoked => HqAuthProblemKind.DeviceRevoked,
            CodeMissing => HqAuthProblemKind.BranchMissing,
            CodeInactive => HqAuthProblemKind.BranchInactive,
            _ => FromWording(detail)
        };

        static HqAuthProblemKind? FromWording(string? text)
        {
            // Phrases are tried in order and the first hit wins; null text matches nothing and
            // yields null.
            var t = text ?? string.Empty;
            if (t.Contains("credential not recognised", StringComparison.OrdinalIgnoreCase)) return HqAuthProblemKind.CredentialNotRecognised;
            if (t.Contains("was revoked", StringComparison.OrdinalIgnoreCase)) return HqAuthProblemKind.DeviceRevoked;
            if (t.Contains("no longer exists", StringComparison.OrdinalIgnoreCase)) return HqAuthProblemKind.BranchMissing;
            if (t.Contains("sync is paused until HQ re-activates", StringComparison.OrdinalIgnoreCase)) return HqAuthProblemKind.BranchInactive;
            return null;
        }
    }

    /// <summary>The part HQ appended after "revoked at HQ:" when it gave a reason.</summary>
    private static string RevocationReason(string? detail)
    {
        if (string.IsNullOrWhiteSpace(detail)) return string.Empty;
        // The lazy group stops at the first period followed by "Enrol", e.g. "revoked at HQ: lost
        // laptop. Enrol again" gives " (reason given: lost laptop)"; without that tail nothing is
        // added.
        var m = Regex.Match(detail, @"revoked at HQ:\s*(.+?)\.\s*Enrol", RegexOptions.IgnoreCase);
        return m.Success ? " (reason given: " + m.Groups[1].Value.Trim() + ")" : string.Empty;
    }

    /// <summary>The error_description a JWT bearer challenge carries, humanised.</summary>
    public static string? ErrorDescription(string? wwwAuthenticate)
    {
        if (string.IsNullOrWhiteSpace(wwwAuthenticate)) return null;
        // Only a double-quoted description is taken; an empty one is treated as absent.
        var m = Regex.Match(wwwAuthenticate, @"error_description=""([^""]*)""", RegexOptions.IgnoreCase);
        if (m.Success && m.Groups[1].Value.Length > 0)
        {
            var raw = m.Groups[1].Value;
            // Signature failures are checked before lifetime ones, so a description mentioning
            // both reads as a changed key.
            if (raw.Contains("signature key was not found", StringComparison.OrdinalIgnoreCase)
                || raw.Contains("signature is invalid", StringComparison.OrdinalIgnoreCase))
                return "HQ's security key changed after it issued the key";
            if (raw.Contains("expired", StringComparison.OrdinalIgnoreCase)) return "HQ says the key had already expired - a clock is wrong";
            if (raw.Contains("not valid before", StringComparison.OrdinalIgnoreCase) || raw.Contains("lifetime", StringComparison.OrdinalIgnoreCase))
                return "HQ says the key is not valid yet - a clock is wrong";
            // Unrecognised descriptions are passed on as HQ wrote them.
            return raw;
        }
        // Without a description, an invalid_token error, quoted or not, still gives a generic
        // reason; any other challenge gives null.
        return Regex.IsMatch(wwwAuthenticate, @"error=""?invalid_token", RegexOptions.IgnoreCase) ? "HQ called the key invalid" : null;
    }

    /// <summary>How far a clock is off, in words anyone can act on.</summary>
    private static string FormatDifference(TimeSpan d)
    {
        var minutes = Math.Abs(d.TotalMinutes);
        // From 90 minutes on it switches to hours with at most one decimal, e.g. 150 gives "2.5
        // hours" and 120 gives "2 hours"; below that it shows whole minutes, e.g. 7.4 gives "7
        // minutes".
        return minutes >= 90 ? $"{minutes / 60:0.#} hours" : $"{minutes:0} minutes";
    }
}
