/*
 * Checks that a balanced journal voucher posts, and that an unbalanced one is refused with an
 * exception carrying both totals while the voucher stays in draft.
 */
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Domain.Tests;

public class VoucherPostingTests
{
    private static Voucher NewVoucher() =>
        new(Guid.NewGuid(), Guid.NewGuid(), "JV-1", new DateOnly(2025, 4, 1), Guid.NewGuid());

    [Fact]
    public void Balanced_journal_posts()
    {
        var v = NewVoucher();
        v.AddLine(Guid.NewGuid(), BalanceType.Debit, 500m);
        v.AddLine(Guid.NewGuid(), BalanceType.Credit, 500m);

        v.Post(requiresApproval: false, VoucherCategory.Journal);

        Assert.Equal(VoucherStatus.Posted, v.Status);
    }

    [Theory]
    [InlineData(500, 400)]   // debits and credits differ
    [InlineData(0, 0)]       // no ledger lines at all
    public void Unbalanced_journal_is_refused_and_stays_draft(int debit, int credit)
    {
        var v = NewVoucher();
        // Zero amounts are skipped rather than added, so the 0/0 case posts a voucher with no
        // lines at all, and the exception must still report 0 and 0.
        if (debit > 0) v.AddLine(Guid.NewGuid(), BalanceType.Debit, debit);
        if (credit > 0) v.AddLine(Guid.NewGuid(), BalanceType.Credit, credit);

        var ex = Assert.Throws<UnbalancedVoucherException>(() => v.Post(false, VoucherCategory.Journal));

        Assert.Equal(debit, ex.Debit);
        Assert.Equal(credit, ex.Credit);
        Assert.Equal(VoucherStatus.Draft, v.Status);
    }
}
