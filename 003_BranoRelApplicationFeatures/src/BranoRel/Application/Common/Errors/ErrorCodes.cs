namespace BranoRel.Application.Common.Errors;

/// <summary>
/// One row of the error-code reference: the code in a reply, the family it belongs to and
/// what it means. Published at GET /api/v1/errors; the web browser's article is GENERATED
/// from that endpoint, so this list is the single place a code's meaning is written down.
/// </summary>
/// <param name="DeveloperHint">Which exception / handler raises it and what to look at first.</param>
public sealed record ErrorCodeInfo(string Code, string Area, string Meaning, string DeveloperHint);

/// <summary>
/// The outward error codes. The server's ExceptionHandlingMiddleware attaches one to EVERY
/// handled error as the "code" extension; the desktop client matches it onto its own
/// taxonomy (ConnectionFailureSource) so it can say what happened plainly and, for a code
/// this build does not know, still name the real cause. The taxonomy is deliberately kept
/// IN STEP WITH the server's exceptions — a client that never learned a code degrades to
/// the "Unspecified" explanation, never to a wrong one. Add a code here before letting a
/// middleware mapping emit it.
/// </summary>
public static class ErrorCodes
{
    /// <summary>ExceptionHandlingMiddleware: ValidationException (FluentValidation).</summary>
    public const string ValidationFailed = "ECP-1000";

    /// <summary>InvalidOperationException (an BranoRel.Domain business-rule refusal).</summary>
    public const string BusinessRule = "ECP-1001";

    /// <summary>UnbalancedVoucherException: debits and credits of a voucher differ.</summary>
    public const string VoucherNotBalanced = "ECP-1002";

    /// <summary>NotFoundException.</summary>
    public const string NotFound = "ECP-1100";

    /// <summary>ConflictException (a duplicate name / number, or a state that does not allow it).</summary>
    public const string Conflict = "ECP-1200";

    /// <summary>DbUpdateConcurrencyException: the record was changed by another action meanwhile.</summary>
    public const string ChangedByAnother = "ECP-1201";

    /// <summary>ForbiddenException (and the permission behaviours' denials).</summary>
    public const string Forbidden = "ECP-1300";

    /// <summary>Not signed in, or the session ended.</summary>
    public const string Unauthorized = "ECP-1301";

    /// <summary>BranchVoucherAtHqException: HQ asked to change a voucher a branch owns.</summary>
    public const string BranchVoucherAtHq = "ECP-1310";

    /// <summary>LicenseRequiredException.</summary>
    public const string LicenseRequired = "ECP-1400";

    /// <summary>BranchDataOnHoldException: HTTP 423, unzipped companies awaiting the restore check.</summary>
    public const string BranchDataOnHold = "ECP-1500";

    /// <summary>GspApiException: the GST portal / GSP rejected the call.</summary>
    public const string GstFilingRejected = "ECP-1600";

    /// <summary>PaymentGatewayApiException: the payment gateway rejected the call.</summary>
    public const string PaymentGatewayRejected = "ECP-1700";

    /// <summary>ExceptionHandlingMiddleware: any unmapped exception (500; carries an Error ID).</summary>
    public const string Unexpected = "ECP-5000";

    /// <summary>DbUpdateException: a save the database refused.</summary>
    public const string Database = "ECP-5001";

    /// <summary>TimeoutException / TaskCanceledException on the server: a long operation gave up.</summary>
    public const string Timeout = "ECP-5002";

    /// <summary>The app could not reach the server at all (refused / name not found / LAN).</summary>
    public const string ServerUnreachable = "ECP-9001";

    /// <summary>The server did not answer in time — slow network or a long server operation.</summary>
    public const string ClientTimeout = "ECP-9002";

    /// <summary>It answered, but its reply could not be read — usually an older server.</summary>
    public const string BadReply = "ECP-9003";

    /// <summary>The code's catalogue entry (null for a code this server does not emit).</summary>
    public static ErrorCodeInfo? Find(string code)
        => All.FirstOrDefault(e => string.Equals(e.Code, code, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Every code ECP-* can emit, with where it comes from.
    /// </summary>
    public static readonly IReadOnlyList<ErrorCodeInfo> All =
    [
        new(ValidationFailed, "Server - request",
            "A field is missing or wrong; the message lists each field.",
            "FluentValidation validator of the command, or a handler throwing ValidationAppException."),
        new(BusinessRule, "Server - domain",
            "A business rule of the books refused it (e.g. a cancelled voucher cannot change).",
            "InvalidOperationException thrown inside BranoRel.Domain - the message names the rule."),
        new(VoucherNotBalanced, "Server - vouchers",
            "Debit and credit totals of the voucher differ.",
            "UnbalancedVoucherException from the voucher posting; check the lines the client built (rounding, tax lines)."),
        new(NotFound, "Server - request",
            "The record does not exist (deleted, or of another company).",
            "NotFoundException in the handler; check the id and the company of the request."),
        new(Conflict, "Server - request",
            "It clashes with existing data (a duplicate name / number, or a state that does not allow it).",
            "ConflictException in the handler - the message says what clashes."),
        new(ChangedByAnother, "Server - database",
            "The record was changed by another action meanwhile (double click, a sync).",
            "DbUpdateConcurrencyException; reload and retry. Repeated: look for two writers of the same row."),
        new(Forbidden, "Server - security",
            "The user's role does not allow this (or it is the Owner's / HQ's alone).",
            "[HasPermission] on the controller, SecurityFacilityBehavior, BranchPolicyBehavior or a ForbiddenException; a \"code\" may give the exact reason."),
        new(Unauthorized, "Server - security",
            "Not signed in, or the session ended.",
            "JWT missing / expired, or a branch credential HQ does not recognise (then \"code\" says why)."),
        new(BranchVoucherAtHq, "Server - HQ sync",
            "The voucher came from a branch; HQ only views and prints it, it is changed at the branch.",
            "BranchVoucherOwnership (ForbiddenException code \"branch-voucher\"); the branch is the master copy of its vouchers."),
        new(LicenseRequired, "Server - licence",
            "The licence does not allow this (not activated, expired, check-in overdue).",
            "LicenseRequiredException - \"licenseCode\" (L-ACT, L-OVERDUE ...) gives the licence state."),
        new(BranchDataOnHold, "Server - HQ sync",
            "This branch's data is being checked with HQ after a restore / copy.",
            "BranchDataOnHoldException (HTTP 423); see Sync Center › restore check."),
        new(GstFilingRejected, "Server - GST",
            "The GST portal / GSP refused the e-Invoice, e-Way Bill or return.",
            "GspApiException - \"nicErrorCodes\" holds the NIC / GSTN codes (look them up in the NIC error list)."),
        new(PaymentGatewayRejected, "Server - payments",
            "The payment gateway refused the request or the payment signature.",
            "PaymentGatewayApiException; check the gateway keys in Company Settings › Payment Gateway."),
        new(Unexpected, "Server - fault",
            "Something failed on the server. The message carries an Error ID.",
            "Search the server log for the Error ID (ERR-...): the full exception and stack are logged with it."),
        new(Database, "Server - fault",
            "The database refused a write (constraint, connection). Carries an Error ID.",
            "DbUpdateException - the log entry with the Error ID has the SQL error; often a unique index or a missing migration."),
        new(Timeout, "Server - fault",
            "The server gave up on a long operation (database or an outside service).",
            "TimeoutException / TaskCanceledException on the server; check the query or the outside service."),
        new(ServerUnreachable, "App - network",
            "The app could not reach the ElraTro server.",
            "Server not running / wrong address / LAN or firewall. Desktop: Settings › Connection; web: API base URL."),
        new(ClientTimeout, "App - network",
            "The server did not answer in time.",
            "Slow network or a long server operation; the client's own timeout fired."),
        new(BadReply, "App - network",
            "The server's answer could not be read (often an older server).",
            "Version mismatch between app and server, or a proxy page instead of the API; update both.")
    ];
}
