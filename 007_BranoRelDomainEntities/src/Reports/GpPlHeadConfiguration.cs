/*
 * Holds one configured head of the GpPl report for a company. The head is identified by HeadKey,
 * shown under DisplayName, placed in a Section and sorted by DisplayOrder. It maps the head to
 * account groups, ledgers and item groups, including exclusion lists, each kept as JSON array
 * text. This class never parses or validates that text. The constructor requires a non-blank key,
 * name and section. UpdateMapping changes only the mappings and the note, never the key, name,
 * section or order.
 */
using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Reports;

public class GpPlHeadConfiguration : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public string HeadKey { get; private set; } = string.Empty;
    public string DisplayName { get; private set; } = string.Empty;
    public string Section { get; private set; } = string.Empty;
    public string AccountGroupIdsJson { get; private set; } = "[]";
    public string LedgerIdsJson { get; private set; } = "[]";
    public string ExcludedLedgerIdsJson { get; private set; } = "[]";
    public string ItemGroupIdsJson { get; private set; } = "[]";
    public string ExcludedItemGroupIdsJson { get; private set; } = "[]";
    public string? CalculationLogicNote { get; private set; }
    public int DisplayOrder { get; private set; }

    private GpPlHeadConfiguration() { }

    public GpPlHeadConfiguration(
        Guid companyId,
        string headKey,
        string displayName,
        string section,
        string accountGroupIdsJson,
        string ledgerIdsJson,
        string? calculationLogicNote,
        int displayOrder,
        string? excludedLedgerIdsJson = null,
        string? itemGroupIdsJson = null,
        string? excludedItemGroupIdsJson = null)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        HeadKey = Guard.AgainstNullOrWhiteSpace(headKey, nameof(headKey));
        DisplayName = Guard.AgainstNullOrWhiteSpace(displayName, nameof(displayName));
        Section = Guard.AgainstNullOrWhiteSpace(section, nameof(section));
        // Null becomes "[]", so readers always receive some JSON array text. Its contents are not
        // checked here.
        AccountGroupIdsJson = accountGroupIdsJson ?? "[]";
        LedgerIdsJson = ledgerIdsJson ?? "[]";
        ExcludedLedgerIdsJson = excludedLedgerIdsJson ?? "[]";
        ItemGroupIdsJson = itemGroupIdsJson ?? "[]";
        ExcludedItemGroupIdsJson = excludedItemGroupIdsJson ?? "[]";
        CalculationLogicNote = calculationLogicNote;
        DisplayOrder = displayOrder;
    }

    public void UpdateMapping(string accountGroupIdsJson, string ledgerIdsJson, string? calculationLogicNote,
        string? excludedLedgerIdsJson = null,
        string? itemGroupIdsJson = null,
        string? excludedItemGroupIdsJson = null)
    {
        // The two required mappings are always replaced, and null resets them to "[]". The three
        // optional lists and the note are left unchanged when null. For example, passing only
        // account groups and ledgers keeps the existing exclusions. A note can be replaced here
        // but not reset to null.
        AccountGroupIdsJson = accountGroupIdsJson ?? "[]";
        LedgerIdsJson = ledgerIdsJson ?? "[]";
        if (excludedLedgerIdsJson != null) ExcludedLedgerIdsJson = excludedLedgerIdsJson;
        if (itemGroupIdsJson != null) ItemGroupIdsJson = itemGroupIdsJson;
        if (excludedItemGroupIdsJson != null) ExcludedItemGroupIdsJson = excludedItemGroupIdsJson;
        if (calculationLogicNote != null) CalculationLogicNote = calculationLogicNote;
    }
}
