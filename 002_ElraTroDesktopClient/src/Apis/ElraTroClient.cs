/*
 * Gathers every feature API behind one object: the constructor builds each sub-client around the
 * same HttpClient, so the base address, default headers and handlers set on that client apply to
 * all of them. Only the auth client also gets the ITokenStore, which it fills on login and refresh
 * and empties on logout. The HttpClient itself is exposed as well, which lets extension methods
 * such as the entry-alert ones send requests without a sub-client of their own. Everything is
 * created once here, and the properties are read-only afterwards.
 */
using System.Net.Http.Json;
using BranoRel.Application.Features.AccountGroups.Commands;
using BranoRel.Application.Features.AccountGroups.Dtos;
using BranoRel.Application.Features.AuditLogs;
using BranoRel.Application.Features.Auth.Commands;
using BranoRel.Application.Features.Auth.Dtos;
using BranoRel.Application.Features.Companies.Commands;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Application.Features.Compliance;
using BranoRel.Application.Features.Contacts.Commands;
using BranoRel.Application.Features.Contacts.Dtos;
using BranoRel.Application.Features.CostCentres;
using BranoRel.Application.Features.Inventory.Commands;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Ledgers.Commands;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Ledgers.Queries;
using BranoRel.Application.Features.PriceLists;
using BranoRel.Application.Features.RecycleBin;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Reports.Queries;
using BranoRel.Application.Features.Salesmen;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Application.Features.Pos;
using BranoRel.Domain.Entities;

namespace ElraTro.Desktop.Client.Apis;

public class ElraTroClient : IElraTroClient
{
    public IAuthApi Auth { get; }
    public ICompaniesApi Companies { get; }
    public IAccountGroupsApi AccountGroups { get; }
    public ILedgersApi Ledgers { get; }
    public IInventoryMastersApi Inventory { get; }
    public ICostCentresApi CostCentres { get; }
    public ISalesmenApi Salesmen { get; }
    public IContactsApi Contacts { get; }
    public IVoucherTypesApi VoucherTypes { get; }
    public IVouchersApi Vouchers { get; }
    public IReportsApi Reports { get; }
    public IReportConfigurationsApi ReportConfigurations { get; }
    public IBarcodePrintingApi BarcodePrinting { get; }
    public IAdministrationApi Administration { get; }
    public IRecycleBinApi RecycleBin { get; }
    public IAuditLogsApi AuditLogs { get; }
    public IPriceListsApi PriceLists { get; }
    public IPosShiftsApi PosShifts { get; }
    public IComplianceApi Compliance { get; }
    public ITallySyncApi TallySync { get; }
    public ITallyImportApi TallyImport { get; }
    public ISystemHealthApi Health { get; }
    public ISyncApi Sync { get; }
    /// <summary>
    /// This is the same instance handed to every sub-client, so replacing its settings or disposing
    /// it affects all of them.
    /// </summary>
    public HttpClient HttpClient { get; }

    /// <summary>
    /// Both arguments are shared, not copied: the token store passed in is the very one the auth
    /// client reads and writes, so other holders of it see the same tokens.
    /// </summary>
    public ElraTroClient(HttpClient client, ITokenStore tokenStore)
    {
        HttpClient = client;

        // Auth is the only sub-client given the token store; the others take just the HttpClient.
        Auth = new AuthApiClient(client, tokenStore);
        Companies = new CompaniesApiClient(client);
        AccountGroups = new AccountGroupsApiClient(client);
        Ledgers = new LedgersApiClient(client);
        Inventory = new InventoryMastersApiClient(client);
        CostCentres = new CostCentresApiClient(client);
        Salesmen = new SalesmenApiClient(client);
        Contacts = new ContactsApiClient(client);
        VoucherTypes = new VoucherTypesApiClient(client);
        Vouchers = new VouchersApiClient(client);
        Reports = new ReportsApiClient(client);
        ReportConfigurations = new ReportConfigurationsApiClient(client);
        BarcodePrinting = new BarcodePrintingApiClient(client);
        Administration = new AdministrationApiClient(client);
        RecycleBin = new RecycleBinApiClient(client);
        AuditLogs = new AuditLogsApiClient(client);
        PriceLists = new PriceListsApiClient(client);
        PosShifts = new PosShiftsApiClient(client);
        Compliance = new ComplianceApiClient(client);
        TallySync = new TallySyncApiClient(client);
        TallyImport = new TallyImportApiClient(client);
        Health = new SystemHealthApiClient(client);
        // Sync is built from SyncApi and takes the same shared HttpClient as the rest.
        Sync = new SyncApi(client);
    }
}
