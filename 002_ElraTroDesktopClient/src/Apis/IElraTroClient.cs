/*
 * Gathers one property for each feature API, so callers reach every area through a single object.
 * It also exposes the underlying HttpClient.
 */
namespace ElraTro.Desktop.Client.Apis;

public interface IElraTroClient
{
    IAuthApi Auth { get; }
    ICompaniesApi Companies { get; }
    IAccountGroupsApi AccountGroups { get; }
    ILedgersApi Ledgers { get; }
    IInventoryMastersApi Inventory { get; }
    ICostCentresApi CostCentres { get; }
    ISalesmenApi Salesmen { get; }
    IContactsApi Contacts { get; }
    IVoucherTypesApi VoucherTypes { get; }
    IVouchersApi Vouchers { get; }
    IReportsApi Reports { get; }
    IReportConfigurationsApi ReportConfigurations { get; }
    IBarcodePrintingApi BarcodePrinting { get; }
    IAdministrationApi Administration { get; }
    IRecycleBinApi RecycleBin { get; }
    IAuditLogsApi AuditLogs { get; }
    IPriceListsApi PriceLists { get; }
    IPosShiftsApi PosShifts { get; }
    IComplianceApi Compliance { get; }
    ITallySyncApi TallySync { get; }
    ITallyImportApi TallyImport { get; }
    ISystemHealthApi Health { get; }
    ISyncApi Sync { get; }
    /// <summary>
    /// Gives callers the raw HttpClient for requests that the typed APIs do not cover.
    /// </summary>
    HttpClient HttpClient { get; }
}
