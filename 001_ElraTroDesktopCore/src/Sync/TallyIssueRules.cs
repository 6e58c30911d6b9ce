using System;
using System.Linq;

namespace ElraTro.Desktop.Core.Sync;

/// <summary>
/// What the ERP does about a Tally difference, and when that is safe.
/// </summary>
public static class TallyIssueRules
{
    /// <summary>
    /// These strings are compared with == in CanRun and ActionDone, so callers must pass exactly
    /// these values; an unknown action falls to the default branch.
    /// </summary>
    public const string DeleteVoucher = "DeleteVoucher";
    public const string CancelVoucher = "CancelVoucher";
    public const string KeepVoucher = "KeepVoucher";

    /// <summary>The difference kinds whose voucher can be acted on from here.</summary>
    static readonly string[] ExtraVoucherKinds = { "NotInTally", "Duplicate", "ErpOnly", "ReplacedInTally" };

    /// <summary>
    /// Null never matches, and the kind is compared ignoring case, so "duplicate" counts the same
    /// as "Duplicate".
    /// </summary>
    public static bool IsExtraVoucherKind(string kind) =>
        kind is not null && ExtraVoucherKinds.Contains(kind, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Whether a row can be resolved at all: it is open, it refers to a real voucher, and the
    /// voucher is of a kind that can be acted on.
    /// </summary>
    public static bool CanActOnVoucher(string kind, string status, Guid? voucherId, bool voucherDeleted) =>
        string.Equals(status, "Open", StringComparison.OrdinalIgnoreCase)
        && voucherId.HasValue
        && !voucherDeleted
        && IsExtraVoucherKind(kind);

    /// <summary>
    /// Whether a specific action makes sense right now. Cancelling a voucher that is already
    /// cancelled changes nothing, so it is not offered.
    /// </summary>
    public static bool CanRun(string action, string kind, string status, Guid? voucherId,
        bool voucherDeleted, string voucherStatus)
    {
        // Every action first needs an open row pointing at a live voucher of an actionable kind,
        // so a closed or orphaned row offers nothing.
        if (!CanActOnVoucher(kind, status, voucherId, voucherDeleted))
        {
            return false;
        }
        // Cancel is refused on a voucher already cancelled, whatever its case. Delete and Keep
        // stay allowed on a cancelled voucher.
        if (action == CancelVoucher && string.Equals(voucherStatus, "Cancelled", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return true;
    }

    /// <summary>The plain-English label shown for each kind.</summary>
    public static string KindLabel(string kind) => kind switch
    {
        "VoucherTypeChanged" => "Type changed in Tally",
        "ReplacedInTally" => "Replaced in Tally",
        "ModifiedInTally" => "Amount differs",
        "NotInTally" => "Not in Tally",
        "Duplicate" => "Duplicate copy",
        "ErpOnly" => "Only in PelleNex",
        _ => kind ?? "",
    };

    /// <summary>The verb for a toast once an action ran.</summary>
    public static string ActionDone(string action) => action switch
    {
        DeleteVoucher => "deleted",
        CancelVoucher => "cancelled",
        KeepVoucher => "kept",
        _ => "updated",
    };

    /// <summary>
    /// What the confirmation dialog says.
    /// </summary>
    public static string ConfirmText(string action, int count) => action switch
    {
        DeleteVoucher =>
            $"Delete {count} voucher(s) from PelleNex? They are removed from every ledger, stock and GST report so PelleNex matches Tally.",
        CancelVoucher =>
            $"Cancel {count} voucher(s) in PelleNex? They keep their numbers but no longer affect any balance, stock or GST figure.",
        KeepVoucher =>
            $"Keep {count} voucher(s) in PelleNex and close the issue(s)?",
        _ => "",
    };
}
