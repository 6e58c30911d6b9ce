/*
 * Immutable positional records carrying request data: a reason with the current password, a list
 * of voucher Guids, outcome counts with a summary, and a voucher number with notes that may be
 * null.
 */
using System;
using System.Collections.Generic;

namespace BranoRel.Api.Controllers
{
    public record AuthorizeBranchRecoveryRequest(
        string Reason,
        string CurrentPassword);

    public record RestorePayloadsRequest(
        IReadOnlyList<Guid> VoucherIds);

    public record BranchRecoveryReportRequest(
        bool Success,
        int RecoveredVouchers,
        int NotRecoveredVouchers,
        string Summary);

    public record BranchTransferActionRequest(
        string VoucherNumber,
        string? Notes);
}
