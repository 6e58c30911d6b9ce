/*
 * Describes a backup before it is restored: the source company's identity and settings, export
 * metadata, how many records of each kind it holds, and whether its name clashes in the target.
 */
namespace BranoRel.Application.Features.Companies.Dtos;

public class PreviewCompanyBackupResultDto
{
    public Guid     OriginalCompanyId         { get; set; }
    /// <summary>
    /// The null! only silences nullable warnings; the property stays null until something assigns
    /// it.
    /// </summary>
    public string   CompanyName               { get; set; } = null!;
    public string?  MailingName               { get; set; }
    public string?  State                     { get; set; }
    public string?  Gstin                     { get; set; }
    public DateOnly BooksBeginningFrom        { get; set; }
    public DateOnly CurrentFinancialYearFrom  { get; set; }
    /// <summary>
    /// These fall back to INR and its symbol when nothing sets them.
    /// </summary>
    public string   BaseCurrencyCode          { get; set; } = "INR";
    public string   BaseCurrencySymbol        { get; set; } = "₹";

    public DateTime  ExportedAtUtc            { get; set; }
    public string    ExportVersion            { get; set; } = "2.0";
    /// <summary>
    /// These two are null when not set, unlike the non-nullable dates above, which fall back to
    /// their minimum values.
    /// </summary>
    public DateTime? LastTransactionAtUtc     { get; set; }
    public DateOnly? LastVoucherDate          { get; set; }

    /// <summary>
    /// Every count defaults to zero, so a zero alone does not tell an empty section from one that
    /// was never set.
    /// </summary>
    public int AccountGroupsCount             { get; set; }
    public int LedgersCount                   { get; set; }
    public int UnitsCount                     { get; set; }
    public int StockItemGroupsCount           { get; set; }
    public int StockItemsCount                { get; set; }
    public int VoucherTypesCount              { get; set; }
    public int VouchersCount                  { get; set; }
    public int PriceListsCount                { get; set; }
    public int BillOfMaterialsCount           { get; set; }

    // Suggests a unique name if the original already exists in the target DB
    public bool   NameAlreadyExists           { get; set; }
    public string? SuggestedCompanyName       { get; set; }
}
