/*
 * Exercises the printing and compliance helpers. These are plain-text rendering of one sample bill
 * at each roll width, the QR raster bytes, QR version choice and capacity, EAN-13 and Code 128
 * module patterns, e-invoice and e-way bill rules, GSTIN format checks, and writing a print
 * profile into company template JSON. Bill() gives every rendering test the same document, with
 * long party and item names so that wrapping is exercised at the narrowest width.
 */
using ElraTro.Desktop.Core.Compliance;
using ElraTro.Desktop.Core.Printing;

namespace ElraTro.Desktop.Core.Tests;

public class PrintingTests
{
    /// <summary>
    /// Taxable 1440 is 900 + 540, and the two tax lines of 36 bring the total to 1512. The amount
    /// in words is built from that same total.
    /// </summary>
    private static PrintDocument Bill() => new(
        "Tax Invoice",
        new PrintCompany("Sri Lakshmi Traders", ["12 Market Road", "Coimbatore"], "33ABCDE1234F1Z5", "9876543210", null, "Tamil Nadu"),
        "POS-101", new DateOnly(2025, 4, 3),
        new PrintParty("Walk-in customer with a rather long name for a narrow roll", null, "Tamil Nadu", null, null),
        [
            new PrintItemLine("Basmati Rice Premium Long Grain 5kg bag", "1006", 2, "Bag", 450m, 5, 900m),
            new PrintItemLine("Sunflower Oil 1L", "1512", 3, "Btl", 180m, 5, 540m),
        ],
        [],
        [("CGST 2.5%", 36m), ("SGST 2.5%", 36m)],
        Taxable: 1440m, RoundOff: 0m, Total: 1512m, AmountInWords: DocumentRenderer.InrInWords(1512m));

    [Theory]
    [InlineData(PrintLayout.Thermal80, 48)]
    [InlineData(PrintLayout.Thermal58, 32)]
    [InlineData(PrintLayout.DotMatrix80, 80)]
    public void Text_receipt_lines_fit_the_paper_width(PrintLayout layout, int columns)
    {
        // Only Layout is changed on the POS default profile, and Columns follows from it: 32 for
        // the 58 mm roll, 48 for 80 mm thermal and 80 for dot matrix.
        var profile = PrintProfile.Default(DocumentNames.Pos) with { Layout = layout };
        Assert.Equal(columns, profile.Columns);

        var lines = DocumentRenderer.Text(Bill(), profile).Split(Environment.NewLine);

        // The total must appear with or without digit grouping, and no rendered line may be wider
        // than the profile's column count.
        Assert.Contains(lines, l => l.Contains("1,512") || l.Contains("1512"));
        Assert.All(lines, l => Assert.True(l.Length <= columns, $"{l.Length} > {columns}: '{l}'"));
    }

    [Fact]
    public void Qr_raster_is_an_esc_pos_bitmap_sized_to_the_roll()
    {
        // 576 is the roll's width in dots, and the QR image is expected to take about half of it.
        var bytes = DocumentRenderer.QrRaster("upi://pay?pa=shop@okbank&pn=Shop&am=1512.00&cu=INR", paperDots: 576)!;

        Assert.Equal(new byte[] { 0x1D, 0x76, 0x30, 0x00 }, bytes[..4]);
        // After the fixed four-byte command come the width in bytes and the height in dots, each
        // as a little-endian 16-bit pair. A width of ceil(height / 8) bytes makes the image as
        // wide as it is tall. For a height of 288 that is 36 bytes per row, so the total is 8 + 36
        // × 288 = 10,376 bytes with nothing trailing.
        int widthBytes = bytes[4] | bytes[5] << 8, height = bytes[6] | bytes[7] << 8;
        Assert.Equal((height + 7) / 8, widthBytes);                    // square
        Assert.InRange(height, 576 / 2 - 7 * 8, 576 / 2);               // about half the roll
        Assert.Equal(8 + widthBytes * height, bytes.Length);
    }

    [Fact]
    public void Qr_code_picks_the_smallest_version_and_refuses_too_much_text()
    {
        // A version 1 symbol is 21 modules a side. Cells (0,0) and (6,6) are dark inside the
        // top-left finder and (7,7) is its light separator. An index outside the grid reads as
        // light instead of throwing.
        var qr = QrCode.EncodeText("HELLO", QrEcc.Low);
        Assert.Equal((1, 21), (qr.Version, qr.Size));
        Assert.True(qr[0, 0] && qr[6, 6] && !qr[7, 7]);                  // finder pattern and its separator
        Assert.False(qr[-1, 0]);
        Assert.Throws<ArgumentException>(() => QrCode.EncodeText(new string('x', 3000), QrEcc.High));
    }

    [Theory]
    [InlineData("890123456789", "8901234567890")]
    [InlineData("4006381333931", "4006381333931")]
    [InlineData("4006381333932", null)]     // wrong check digit
    [InlineData("12345", null)]
    public void Ean13_check_digit(string code, string? digits)
    {
        // A 12-digit code gets its check digit appended. For 890123456789 the odd-place digits sum
        // to 28 and the even-place digits sum to 34 × 3 = 102, giving 130 and a check digit of 0.
        // A 13-digit code is accepted only if its last digit matches. A valid code draws 3 + 42 +
        // 5 + 42 + 3 = 95 modules.
        Assert.Equal(digits, LinearBarcode.Ean13Digits(code));
        Assert.Equal(digits is null ? null : 95, LinearBarcode.Modules(code, "EAN13")?.Length);
    }

    [Fact]
    public void Code128_has_start_data_check_and_stop_symbols()
    {
        // Ten data characters plus start, check and stop make 13 symbols of 11 modules each, and
        // the stop pattern adds two more modules. Text holding a tab gives no pattern at all.
        Assert.Equal(11 * (10 + 3) + 2, LinearBarcode.Modules("ITEM-00042", "CODE128")!.Length);
        Assert.Null(LinearBarcode.Modules("tab\there", "CODE128"));
    }

    [Theory]
    [InlineData(true, "33ABCDE1234F1Z5", 60_000, false, true, true)]
    [InlineData(true, "33ABCDE1234F1Z5", 10_000, true, false, false)]   // already has an IRN, under the limit
    [InlineData(true, null, 50_000, false, false, true)]                // B2C at exactly the limit
    [InlineData(false, "33ABCDE1234F1Z5", 90_000, false, false, false)] // not a sale
    public void E_compliance_needs(bool sale, string? gstin, double value, bool hasIrn, bool eInvoice, bool eWayBill)
    {
        // The limit argument is 0, yet the rows expect an e-way bill at 50,000 and not at 10,000.
        // An e-invoice is expected only for a sale to a GSTIN holder that has no IRN yet.
        var need = EComplianceRules.Check(sale, eInvoiceOn: true, eWayBillOn: true, eWayBillLimit: 0, gstin, (decimal)value, hasIrn);
        Assert.Equal((eInvoice, eWayBill, eInvoice || eWayBill), (need.EInvoice, need.EWayBill, need.Any));
    }

    [Theory]
    [InlineData("33ABCDE1234F1Z5", true)]
    [InlineData("00ABCDE1234F1Z5", false)]
    [InlineData("33ABCDE1234F1X5", false)]
    [InlineData("33ABCD1234F1Z5", false)]
    public void Gstin_format(string gstin, bool valid) => Assert.Equal(valid, EComplianceRules.IsValidGstin(gstin));

    [Fact]
    public void Company_template_roundtrip_keeps_paper_and_after_save()
    {
        // The JSON keys are camelCase and the after-save action is written in lower case. Writing
        // only ProfileWritePart.Content leaves the after-save setting out.
        var profile = PrintProfile.Default(DocumentNames.Sales) with { Layout = PrintLayout.A5, AfterSave = AfterSaveAction.Print, Copies = 2 };
        var json = CompanyPrintTemplates.WriteInto(null, profile);

        Assert.Contains("\"paperSize\":\"A5\"", json);
        Assert.Contains("\"afterSaveAction\":\"print\"", json);
        Assert.Contains("\"printNumberOfCopies\":2", json);
        Assert.DoesNotContain("afterSaveAction", CompanyPrintTemplates.WriteInto(null, profile, ProfileWritePart.Content));
    }
}
