using System.Security.Cryptography;
using System.Text;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BankReconciliation;

/// <summary>
/// Confirms a paid order's payment against a bank statement line. The real world moved money
/// into a clearing ledger — the cashier's UPI box, the payment gateway's nodal account — and
/// only the bank knows when the cheque actually left it. Until that day the payment stays
/// <see cref="PaymentReconStatus.Awaiting"/>; on it, the clearing balance is contra'd into the
/// bank account (Dr Bank / Cr Clearing) and the settlement date becomes the bank's, not the
/// counter's.
/// </summary>
internal static class ReconciliationPosting
{
    /// <summary>
    /// A derived key for the bank-to-clearing contra. The command refuses a duplicate open
    /// voucher with the same key, so confirming twice posts once, not twice — and the voucher's
    /// own date (a 31 March cheque that cleared in April, booked on) would not catch it.
    /// </summary>
    public static Guid ContraKey(Guid paymentId)
    {
        // The prefix keeps this key apart from keys derived from the same payment id for other
        // purposes. MD5 gives exactly 16 bytes, which is what the Guid needs, so the same payment
        // always yields the same key.
        var bytes = MD5.HashData(Encoding.UTF8.GetBytes("order-payment-contra:" + paymentId.ToString("N")));
        return new Guid(bytes);
    }

    /// <summary>
    /// A company's cash and bank ledgers — Cash-in-Hand, Bank Accounts and their descendants,
    /// the two clearing accounts excluded (a payment never clears into a clearing account).
    /// </summary>
    public static async Task<IReadOnlyList<(Guid Id, string Name)>> BankLedgersAsync(
        IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        var groups = await db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == companyId)
            .Select(g => new { g.Id, g.Name, g.ParentGroupId })
            .ToListAsync(ct);
        var groupIds = new HashSet<Guid>(groups
            .Where(g => g.Name.Equals("Cash-in-Hand", StringComparison.OrdinalIgnoreCase)
                     || g.Name.Equals("Bank Accounts", StringComparison.OrdinalIgnoreCase))
            .Select(g => g.Id));
        // This widens the set one generation per pass until a pass adds nothing, so nested groups
        // at any depth are collected whatever order the groups load in. Each pass costs O(groups),
        // and the loop stops once the set is closed.
        while (true)
        {
            var before = groupIds.Count;
            foreach (var g in groups)
                if (g.ParentGroupId is { } p && groupIds.Contains(p)) groupIds.Add(g.Id);
            if (groupIds.Count == before) break;
        }
        // The set is copied to a list first so the database provider can translate Contains into
        // an IN clause.
        var groupIdList = groupIds.ToList();

        var ledgers = db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == companyId && groupIdList.Contains(l.AccountGroupId)
                     && l.Name != "UPI Collections" && l.Name != "Online Payments Gateway")
            .OrderBy(l => l.Name);
        return (await ledgers.Select(l => new { l.Id, l.Name }).ToListAsync(ct))
            .Select(r => (r.Id, r.Name)).ToList();
    }

    /// <summary>
    /// Confirms a payment as credited — the bank's word for it.
    /// </summary>
    public static async Task ConfirmCreditedAsync(
        IApplicationDbContext db, ISender sender, IDateTimeProvider clock, OrderPayment payment,
        BankStatementLine? line, Guid? bankLedgerId, Guid? userId, string? note, CancellationToken ct)
    {
        if (payment.ReconStatus != PaymentReconStatus.Awaiting)
            throw new ConflictException(payment.ReconStatus == PaymentReconStatus.Credited
                ? "This payment is already marked as credited."
                : "This payment is not waiting for bank confirmation.");

        if (line is not null)
        {
            // Re-confirming against a line already matched to this same payment is allowed; only a
            // line held by a different payment is refused.
            if (line.Status == BankLineStatus.Matched && line.MatchedOrderPaymentId != payment.Id)
                throw new ConflictException("That bank line is already matched to another payment.");
            // A bank credit that differs from the payment, such as one netted of a fee, is
            // rejected here rather than matched, and the message points the user to confirm
            // without a line instead.
            if (!BankMatchMath.AmountMatches(line.Credit, payment.Amount))
                throw new ValidationAppException(new Dictionary<string, string[]>
                {
                    ["StatementLineId"] = [$"The bank credit is {line.Credit:N2} but the payment is {payment.Amount:N2}. Tick it as credited without a bank line if the bank netted a fee."],
                });
        }

        // The contra is posted only when a bank ledger is given, the payment has a clearing
        // ledger, and the two differ, since a Dr and Cr on the same ledger would move nothing.
        Guid? contraId = null;
        if (bankLedgerId is not null && payment.ClearingLedgerId is not null
            && payment.ClearingLedgerId.Value != bankLedgerId.Value)
            contraId = await PostContraAsync(db, sender, clock, payment, bankLedgerId.Value, line?.LineDate, ct);

        // The payment is marked and the line matched only after the contra succeeds, so a failed
        // voucher leaves both untouched, and one save then persists both changes together.
        payment.MarkCredited(line?.Id, userId, note, contraId, clock.UtcNow);
        line?.MatchTo(payment.Id);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Dr Bank / Cr Clearing, dated when the bank settled. The voucher goes through the ordinary
    /// create command — balance, cost-centre grid, bill-wise, auto-number, the money trail — and
    /// is idempotent on its key.
    /// </summary>
    private static async Task<Guid> PostContraAsync(
        IApplicationDbContext db, ISender sender, IDateTimeProvider clock, OrderPayment payment,
        Guid bankLedgerId, DateOnly? lineDate, CancellationToken ct)
    {
        var contraType = await PaymentVoucherService.EnsurePaymentVoucherTypeAsync(db, payment.CompanyId, ct);
        // The bank's line date comes first, then the day the payment was received, then today, all
        // taken as UTC calendar days.
        var date = lineDate ?? (payment.ReceivedAtUtc is { } r
            ? DateOnly.FromDateTime(r.UtcDateTime)
            : DateOnly.FromDateTime(clock.UtcNow.UtcDateTime));
        var narration = $"Bank credit — {PaymentVoucherService.NarrationChannel(payment.Method)}" +
                        (string.IsNullOrWhiteSpace(payment.Reference) ? "" : $" {payment.Reference}");

        Guid new_id = (await sender.Send(new CreateVoucherCommand(
            payment.CompanyId, contraType.Id, date,
            narration, payment.Reference, null,
            ReconciliationPosting.ContraKey(payment.Id),
            [
                new VoucherLineInput(bankLedgerId, BalanceType.Debit, payment.Amount, narration),
                new VoucherLineInput(payment.ClearingLedgerId!.Value, BalanceType.Credit, payment.Amount, narration),
            ]), ct)).Id;

        return new_id;
    }

    /// <summary>
    /// A payment as the matcher sees it, dated when it was received (today if unknown).
    /// </summary>
    public static MatchPayment ToMatch(OrderPayment p, DateOnly today) => new(
        p.Id, p.Amount, p.Reference,
        p.ReceivedAtUtc is { } r ? DateOnly.FromDateTime(r.UtcDateTime) : today);

    public static MatchLine ToMatch(BankStatementLine l) => new(
        l.Id, l.Credit, l.Description, l.Reference, l.LineDate);

    public static StatementLineDto ToDto(BankStatementLine l) => new(
        l.Id, l.LineDate, l.Description, l.Reference, l.Credit, l.Status.ToString(),
        l.MatchedOrderPaymentId);

    /// <summary>
    /// The unambiguous matches — one candidate per line, one line per payment. Everything else
    /// waits to be matched by hand.
    /// </summary>
    public static async Task<int> AutoMatchAsync(
        IApplicationDbContext db, ISender sender, IDateTimeProvider clock, Guid companyId,
        Guid? bankLedgerId, Guid? userId, CancellationToken ct)
    {
        var payments = await db.OrderPayments
            .Where(p => p.CompanyId == companyId && p.Status == OrderPaymentStatus.Received
                     && p.ReconStatus == PaymentReconStatus.Awaiting && p.Reference != null)
            .ToListAsync(ct);
        if (payments.Count == 0) return 0;

        var lines = await db.BankStatementLines
            .Where(l => l.CompanyId == companyId && l.Status == BankLineStatus.Unmatched)
            .OrderByDescending(l => l.LineDate).Take(5000).ToListAsync(ct);
        if (lines.Count == 0) return 0;

        var today = clock.Today;
        var pairs = BankMatchMath.AutoMatch(
            payments.Select(p => ToMatch(p, today)).ToList(), lines.Select(ToMatch).ToList());

        int done = 0;
        foreach (var pair in pairs)
        {
            var payment = payments.First(p => p.Id == pair.PaymentId);
            var line = lines.First(l => l.Id == pair.LineId);
            // Each pair is confirmed and saved on its own, so one failure does not undo the
            // matches before it.
            try
            {
                await ConfirmCreditedAsync(db, sender, clock, payment, line, bankLedgerId, userId,
                    "Auto-matched by reference and amount", ct);
                done++;
            }
            catch (Exception e) when (e is AppException or InvalidOperationException) { }
        }
        // The count covers confirmations that succeeded, not the pairs proposed.
        return done;
    }
}
