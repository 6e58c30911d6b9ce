/*
 * Holds five ready-made print settings documents as JSON text, two for A4 tax invoices and three
 * for thermal POS receipts, plus a list that pairs each one with a display name. All five carry
 * the same keys for both invoice and receipt layouts, so one settings shape serves every template,
 * and templateType with paperSize picks the layout. Only the rate-wise receipt adds one extra key,
 * posTaxSummaryStyle. The template query handler seeds four of these constants directly for a
 * company that has no templates, while All offers the full set with names.
 */
namespace BranoRel.Application.Features.Printing.Portable;

/// <summary>
/// Default standard layout profiles, each held as a single settings JSON document.
/// </summary>
public static class BuiltInPrintProfiles
{
    /// <summary>
    /// A4 sales invoice with nearly every section switched on; only the inclusive-rate and
    /// part-number columns are off. Receipt keys such as posPaperWidth and showCashierName are
    /// filled in too, so the document has the full key set. Because this is a raw string literal,
    /// each \n in termsText stays as a backslash and an n in C#, and a JSON reader turns each one
    /// into a line break, giving three numbered lines of terms. The indentation of the closing
    /// quotes is trimmed from every line.
    /// </summary>
    public const string SalesA4Json = """
        {
          "templateType": "TaxInvoice",
          "paperSize": "A4",
          "showConsignee": true,
          "showBankDetails": true,
          "showHsnTaxTable": true,
          "showDeclaration": true,
          "showPan": true,
          "showEInvoiceQr": true,
          "showUpiQr": true,
          "showFullCompanyAddress": true,
          "showTermsAndConditions": true,
          "showHsnColumn": true,
          "showDiscountColumn": true,
          "showInclusiveRateColumn": false,
          "showGstRateColumn": true,
          "showUnitColumn": true,
          "showPartNumberColumn": false,
          "showItemDescription": true,
          "posPaperWidth": "80mm",
          "showStoreHeader": true,
          "showCashierName": true,
          "showCustomerDetails": true,
          "showTaxBreakup": true,
          "showTenderBreakup": true,
          "taglineText": "*** RETAIL TAX INVOICE ***",
          "returnPolicyText": "Goods once sold cannot be returned without original bill.",
          "printNumberOfCopies": 1,
          "declarationText": "We declare that this invoice shows the actual price of the goods described and that all particulars are true and correct.",
          "termsText": "1. Goods once sold will not be taken back without original invoice.\n2. Interest @ 18% p.a. will be charged on overdue payments.\n3. All disputes subject to local jurisdiction.",
          "footerText": "This is a Computer Generated Invoice"
        }
        """;

    /// <summary>
    /// 80mm receipt: paperSize and posPaperWidth both say 80mm. The A4-only blocks are off
    /// (consignee, bank details, HSN tax table, declaration, PAN, e-invoice QR and terms), while
    /// the UPI QR stays on. declarationText is empty, and termsText and footerText hold short
    /// thank-you lines rather than legal terms.
    /// </summary>
    public const string Pos80Json = """
        {
          "templateType": "PosReceipt",
          "paperSize": "80mm",
          "posPaperWidth": "80mm",
          "showStoreHeader": true,
          "showCashierName": true,
          "showCustomerDetails": true,
          "showTaxBreakup": true,
          "showTenderBreakup": true,
          "showHsnColumn": true,
          "showDiscountColumn": true,
          "showInclusiveRateColumn": false,
          "showGstRateColumn": true,
          "showUnitColumn": true,
          "showPartNumberColumn": false,
          "showItemDescription": false,
          "showConsignee": false,
          "showBankDetails": false,
          "showHsnTaxTable": false,
          "showDeclaration": false,
          "showPan": false,
          "showEInvoiceQr": false,
          "showUpiQr": true,
          "showFullCompanyAddress": true,
          "showTermsAndConditions": false,
          "taglineText": "*** RETAIL TAX INVOICE ***",
          "returnPolicyText": "Goods once sold cannot be returned without original bill.",
          "printNumberOfCopies": 1,
          "declarationText": "",
          "termsText": "Thank you for shopping with us!",
          "footerText": "Please visit again"
        }
        """;

    /// <summary>
    /// 58mm receipt built the same way as the 80mm one, but with the HSN, discount and unit columns
    /// turned off, which leaves fewer columns across the narrower paper. It also has a shorter
    /// return-policy line.
    /// </summary>
    public const string Pos58Json = """
        {
          "templateType": "PosReceipt",
          "paperSize": "58mm",
          "posPaperWidth": "58mm",
          "showStoreHeader": true,
          "showCashierName": true,
          "showCustomerDetails": true,
          "showTaxBreakup": true,
          "showTenderBreakup": true,
          "showHsnColumn": false,
          "showDiscountColumn": false,
          "showInclusiveRateColumn": false,
          "showGstRateColumn": true,
          "showUnitColumn": false,
          "showPartNumberColumn": false,
          "showItemDescription": false,
          "showConsignee": false,
          "showBankDetails": false,
          "showHsnTaxTable": false,
          "showDeclaration": false,
          "showPan": false,
          "showEInvoiceQr": false,
          "showUpiQr": true,
          "showFullCompanyAddress": true,
          "showTermsAndConditions": false,
          "taglineText": "*** RETAIL TAX INVOICE ***",
          "returnPolicyText": "Goods once sold cannot be returned without bill.",
          "printNumberOfCopies": 1,
          "declarationText": "",
          "termsText": "Thank you for shopping with us!",
          "footerText": "Please visit again"
        }
        """;

    /// <summary>
    /// A4 layout for purchase documents with the same TaxInvoice type as the sales profile.
    /// Consignee, bank details, both QR codes, cashier, customer details and tender breakup are
    /// off, and the tagline and return-policy texts are empty strings. Its declaration, terms and
    /// footer speak of goods received and an accounts copy.
    /// </summary>
    public const string PurchaseA4Json = """
        {
          "templateType": "TaxInvoice",
          "paperSize": "A4",
          "showConsignee": false,
          "showBankDetails": false,
          "showHsnTaxTable": true,
          "showDeclaration": true,
          "showPan": true,
          "showEInvoiceQr": false,
          "showUpiQr": false,
          "showFullCompanyAddress": true,
          "showTermsAndConditions": true,
          "showHsnColumn": true,
          "showDiscountColumn": true,
          "showInclusiveRateColumn": false,
          "showGstRateColumn": true,
          "showUnitColumn": true,
          "showPartNumberColumn": false,
          "showItemDescription": true,
          "posPaperWidth": "80mm",
          "showStoreHeader": true,
          "showCashierName": false,
          "showCustomerDetails": false,
          "showTaxBreakup": true,
          "showTenderBreakup": false,
          "taglineText": "",
          "returnPolicyText": "",
          "printNumberOfCopies": 1,
          "declarationText": "Goods received in good condition as per invoice specifications.",
          "termsText": "Subject to quality verification and standard purchase terms.",
          "footerText": "Purchase Voucher - Accounts Copy"
        }
        """;

    // POS receipt with a rate-wise tax summary table.
    public const string Pos80RateWiseJson = """
        {
          "templateType": "PosReceipt",
          "paperSize": "80mm",
          "posPaperWidth": "80mm",
          "showStoreHeader": true,
          "showCashierName": true,
          "showCustomerDetails": true,
          "showTaxBreakup": true,
          "showTenderBreakup": true,
          "posTaxSummaryStyle": "rateTable",
          "showHsnColumn": true,
          "showDiscountColumn": true,
          "showInclusiveRateColumn": false,
          "showGstRateColumn": true,
          "showUnitColumn": true,
          "showPartNumberColumn": false,
          "showItemDescription": false,
          "showConsignee": false,
          "showBankDetails": false,
          "showHsnTaxTable": false,
          "showDeclaration": false,
          "showPan": false,
          "showEInvoiceQr": false,
          "showUpiQr": true,
          "showFullCompanyAddress": true,
          "showTermsAndConditions": false,
          "taglineText": "*** RETAIL TAX INVOICE ***",
          "returnPolicyText": "Goods once sold cannot be returned without original bill.",
          "printNumberOfCopies": 1,
          "declarationText": "",
          "termsText": "Thank you for shopping with us!",
          "footerText": "Please visit again"
        }
        """;

    /// <summary>
    /// Each name here matches the name the query handler gives its seeded copy, but the handler
    /// writes those names as its own literals and never reads this list. It seeds every entry here
    /// except the rate-wise receipt. The array is built once when the class is initialised and is
    /// shared by every caller through the read-only list type.
    /// </summary>
    public static IReadOnlyList<(string Name, string Json)> All { get; } = new[]
    {
        ("Standard Sales Tax Invoice (A4)", SalesA4Json),
        ("Standard POS Thermal Receipt (80mm)", Pos80Json),
        ("POS Thermal Receipt - rate-wise tax (80mm)", Pos80RateWiseJson),
        ("Compact POS Thermal Receipt (58mm)", Pos58Json),
        ("Standard Purchase & Debit Note (A4)", PurchaseA4Json)
    };
}
