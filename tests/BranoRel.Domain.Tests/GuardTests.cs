/*
 * Checks that a ledger refuses a blank name, an empty company id and an off-map pin. Constructor
 * refusals must report the right parameter name, and after a refused pin both coordinates must
 * still be null.
 */
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Tests;

public class GuardTests
{
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("   ")]
    public void Ledger_without_a_name_is_refused(string? name)
    {
        // The null-forgiving operator lets the null case compile, so the constructor's own guard
        // is what sees the null.
        var ex = Assert.Throws<ArgumentException>(() =>
            new Ledger(Guid.NewGuid(), name!, Guid.NewGuid(), 0m, BalanceType.Debit));
        Assert.Equal("name", ex.ParamName);
    }

    [Fact]
    public void Ledger_without_a_company_is_refused()
    {
        var ex = Assert.Throws<ArgumentException>(() =>
            new Ledger(Guid.Empty, "Cash", Guid.NewGuid(), 0m, BalanceType.Debit));
        Assert.Equal("companyId", ex.ParamName);
    }

    [Theory]
    [InlineData(91, 0)]
    [InlineData(0, -181)]
    public void Dealer_pin_off_the_map_is_refused_and_nothing_is_stored(double latitude, double longitude)
    {
        var ledger = new Ledger(Guid.NewGuid(), "Dealer", Guid.NewGuid(), 0m, BalanceType.Debit);

        // ThrowsAny also accepts subclasses such as ArgumentOutOfRangeException, so either kind of
        // argument exception passes.
        Assert.ThrowsAny<ArgumentException>(() =>
            ledger.SetLocation((decimal)latitude, (decimal)longitude, null, "test", DateTimeOffset.UtcNow));

        Assert.Null(ledger.Latitude);
        Assert.Null(ledger.Longitude);
    }
}
