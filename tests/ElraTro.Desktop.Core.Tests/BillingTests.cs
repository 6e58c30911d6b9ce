/*
 * Checks the pure pricing helpers used in billing. It covers the POS bill calculator's per-line
 * discount, GST and rupee round-off, the order in which the rate resolver tries its sources,
 * QuickOrder's row lists and the held-bill manager. Each QuickOrder call takes the current rows
 * and returns new ones, so the test feeds each result into the next call.
 */
using ElraTro.Desktop.Core.Orders;
using ElraTro.Desktop.Core.Pos;

namespace ElraTro.Desktop.Core.Tests;

public class BillingTests
{
    [Fact]
    public void PosBill_adds_gst_per_line_and_rounds_the_bill_to_rupees()
    {
        // Line one is 2 × 100 = 200 less 10%, so 180 is taxable and 18% GST on it is 32.40. Line
        // two is 50.50 with no discount and 5% GST. The gross of 250.50 and the taxable 230.50 are
        // the sums of the two lines.
        var totals = PosBillCalculator.Calculate(
        [
            new PosLineInput(Quantity: 2, Rate: 100m, DiscountPercent: 10, TaxPercent: 18),
            new PosLineInput(Quantity: 1, Rate: 50.50m, DiscountPercent: 0, TaxPercent: 5),
        ], billDiscountPercent: 0);

        Assert.Equal(250.50m, totals.Gross);
        Assert.Equal(230.50m, totals.Taxable);
        Assert.Equal(34.93m, totals.Tax);          // 32.40 + 2.525 rounded away from zero
        // The grand total is taxable plus rounded tax, 230.50 + 34.93 = 265.43. The payable amount
        // is rounded to whole rupees, and RoundOff records the 0.43 taken off as a negative
        // amount.
        Assert.Equal(265.43m, totals.GrandTotal);
        Assert.Equal(265m, totals.NetPayable);
        Assert.Equal(-0.43m, totals.RoundOff);
    }

    [Theory]
    [InlineData(10, 5, 0, 171.00)]      // line discount, then bill discount
    [InlineData(0, 0, 250, 0.00)]       // a discount value above the gross floors at zero
    [InlineData(150, 0, 0, 0.00)]       // percentages clamp to 100
    public void PosBill_discounts(double linePct, double billPct, double discountValue, double taxable)
    {
        // The fifth PosLineInput argument is the flat discount value. Tax is zero, so only the
        // taxable amount left from the 200 gross is checked.
        var totals = PosBillCalculator.Calculate(
            [new PosLineInput(2, 100m, (decimal)linePct, 0, (decimal)discountValue)], (decimal)billPct);
        Assert.Equal((decimal)taxable, totals.Taxable);
    }

    [Theory]
    [InlineData(90d, 80d, 70d, 60, 90, RateSource.PriceList)]
    [InlineData(0d, 80d, 70d, 60, 80, RateSource.PartyLast)]
    [InlineData(null, null, 70d, 60, 70, RateSource.History)]
    [InlineData(null, null, null, 60, 60, RateSource.Master)]
    [InlineData(null, null, null, 0, 0, RateSource.None)]
    public void Sale_rate_comes_from_the_first_usable_source(double? list, double? party, double? history, double master, double rate, RateSource source)
    {
        // A zero price-list rate, as in the second row, is passed over like a missing one. When
        // every source is missing and the master rate is zero, the result is zero with
        // RateSource.None.
        var (r, s) = ItemRateResolver.ForSale((decimal?)list, (decimal?)party, (decimal?)history, (decimal)master);
        Assert.Equal((decimal)rate, r);
        Assert.Equal(source, s);
    }

    [Fact]
    public void QuickOrder_prices_from_the_list_keeps_typed_rates_and_totals_gst()
    {
        var item = new QuickOrderItem(Guid.NewGuid(), "Tea 1kg", SalesRate: 400m, GstRatePercent: 5);
        var pricing = new QuickOrderPricing(new Dictionary<Guid, decimal> { [item.Id] = 380m }, new Dictionary<Guid, decimal>());

        // The price-list entry of 380 is used in place of the item's SalesRate of 400.
        var rows = QuickOrder.AddItem([], item, pricing);
        rows = QuickOrder.AddItem(rows, item, pricing);               // a second scan adds a unit
        Assert.Equal((2m, 380m, QuickRateSource.PriceList), (rows[0].Quantity, rows[0].Rate, rows[0].Source));

        rows = QuickOrder.SetRate(rows, item.Id, 390m);
        rows = QuickOrder.Reprice(rows, [item], null);                 // typed rate survives repricing
        Assert.Equal(390m, rows[0].Rate);

        // Totals take the GST percent from the item list: 2 × 390 = 780 taxable, 5% of that is 39,
        // and the total is 819, over one row holding two units.
        var (taxable, gst, total, lines, qty) = QuickOrder.Totals(rows, [item]);
        Assert.Equal((780m, 39m, 819m, 1, 2m), (taxable, gst, total, lines, qty));
    }

    [Fact]
    public void A_held_bill_is_recalled_once()
    {
        var held = new HeldBillsManager();
        var id = held.HoldBill("Asha", null, [new PosHeldCartItem(Guid.NewGuid(), "Soap", null, 2, 30, 0, 18, 60)]);
        Assert.Equal(60m, held.GetHeldBills().Single().TotalAmount);
        Assert.NotNull(held.RecallBill(id));
        Assert.Null(held.RecallBill(id));
        Assert.Equal(0, held.Count);
    }
}
