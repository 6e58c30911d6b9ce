/*
 * Declares the report key constants and a per-company entity holding optional filter parameters
 * for one report. The constructor accepts any non-blank key and does not check it against
 * ReportConfigurationKeys.All. Each setter simply overwrites its field or fields, with null
 * meaning the parameter is unset. No ranges are validated.
 */
using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Reports;

/// <summary>Keys for pluggable report configurations (multi-tenant via <see cref="ReportConfiguration.CompanyId"/>).</summary>
public static class ReportConfigurationKeys
{
    public const string TopReceivables = "TopReceivables";
    public const string SalesPeriodMatrix = "SalesPeriodMatrix";
    public const string TopCustomers = "TopCustomers";
    public const string TopMovingItems = "TopMovingItems";
    public const string TopSuppliers = "TopSuppliers";
    public const string TopPayables = "TopPayables";
    public const string KeyMaterialSupplier = "KeyMaterialSupplier";
    public const string BadDebtor = "BadDebtor";
    public const string LoanDetails = "LoanDetails";
    public const string DealerQtySalesAnalysis = "DealerQtySalesAnalysis";
    public const string GpPlReport = "GpPlReport";

    /// <summary>
    /// Contains each of the eleven constants above exactly once. A new key constant must be added
    /// here as well to appear in All.
    /// </summary>
    public static readonly IReadOnlyCollection<string> All =
    [
        TopReceivables,
        SalesPeriodMatrix,
        TopCustomers,
        TopMovingItems,
        TopSuppliers,
        TopPayables,
        KeyMaterialSupplier,
        BadDebtor,
        LoanDetails,
        DealerQtySalesAnalysis,
        GpPlReport
    ];
}

public class ReportConfiguration : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public string ReportKey { get; private set; } = "";
    public Guid? AccountGroupId { get; private set; }
    public Guid? ItemGroupId { get; private set; }
    public int? DaysThreshold { get; private set; }
    public decimal? GrowthPercent { get; private set; }
    public decimal? MinAmount { get; private set; }

    private ReportConfiguration()
    {
    }

    public ReportConfiguration(Guid companyId, string reportKey)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        // The key is stored exactly as given, without trimming or case normalisation.
        ReportKey = Guard.AgainstNullOrWhiteSpace(reportKey, nameof(reportKey));
    }

    /// <summary>
    /// Both group ids are overwritten together, so passing null for one clears it even when only
    /// the other is meant to change.
    /// </summary>
    public void SetGroups(Guid? accountGroupId, Guid? itemGroupId)
    {
        AccountGroupId = accountGroupId;
        ItemGroupId = itemGroupId;
    }

    /// <summary>
    /// Any value is accepted, including zero or a negative number.
    /// </summary>
    public void SetDays(int? daysThreshold)
    {
        DaysThreshold = daysThreshold;
    }

    public void SetGrowth(decimal? growthPercent)
    {
        GrowthPercent = growthPercent;
    }

    public void SetMinAmount(decimal? minAmount)
    {
        MinAmount = minAmount;
    }
}
