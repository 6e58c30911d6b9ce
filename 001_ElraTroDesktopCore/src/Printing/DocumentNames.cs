/*
 * Holds the fixed names that print profiles are kept under, as string constants, so every caller
 * spells each name the same way.
 */
namespace ElraTro.Desktop.Core.Printing;

/// <summary>
/// The document names print profiles are kept under (see <see cref="PrintProfiles.DocumentFor"/>).
/// </summary>
public static class DocumentNames
{
    public const string Sales = "Sales";
    public const string Pos = "POS";
    public const string Purchase = "Purchase";
    public const string SalesOrder = "Sales Order";
    public const string Quotation = "Quotation";
    public const string DeliveryNote = "Delivery Note";
    public const string CreditNote = "Credit Note";
    public const string DebitNote = "Debit Note";
    public const string Receipt = "Receipt";
    public const string Payment = "Payment";
    /// <summary>
    /// The name kept is "Journal / Other", not "Journal", so a literal "Journal" will not match it.
    /// </summary>
    public const string Journal = "Journal / Other";
}
