/*
 * Checks the payment proposal's rules: the amount must be positive, a proposal is decided once,
 * and only the user recorded as its maker may cancel it.
 */
using BranoRel.Domain.Entities.Payments;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Domain.Tests;

public class PaymentProposalTests
{
    /// <summary>
    /// Shared by the whole class so that NewProposal and the cancel tests agree on who the maker
    /// is.
    /// </summary>
    private static readonly Guid Maker = Guid.NewGuid();

    private static PaymentProposal NewProposal() =>
        new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), 1000m, new DateOnly(2025, 4, 1), null, Maker, "Maker");

    [Theory]
    [InlineData(0)]
    [InlineData(-5)]
    public void Amount_must_be_positive(int amount)
    {
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            new PaymentProposal(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), amount, new DateOnly(2025, 4, 1), null, Maker, "Maker"));
    }

    [Fact]
    public void A_decided_proposal_cannot_be_decided_again()
    {
        var p = NewProposal();
        // Once approved, both a reject and the maker's own cancel must raise ConflictException.
        p.Approve(Guid.NewGuid(), "Checker", Guid.NewGuid(), "PV-1", null);

        Assert.Throws<ConflictException>(() => p.Reject(Guid.NewGuid(), "Checker", "late"));
        Assert.Throws<ConflictException>(() => p.Cancel(Maker));
    }

    [Fact]
    public void Only_the_maker_can_cancel()
    {
        var p = NewProposal();
        Assert.Throws<ForbiddenException>(() => p.Cancel(Guid.NewGuid()));
    }
}
