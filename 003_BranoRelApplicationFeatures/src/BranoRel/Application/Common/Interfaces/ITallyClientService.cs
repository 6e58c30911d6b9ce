namespace BranoRel.Application.Common.Interfaces;

/// <summary>
/// Client for connecting to and reading from Tally over its XML HTTP interface (Tally acts as the
/// server here). Companion to ITallyXmlExportService, which generates XML for import into Tally.
/// </summary>
public interface ITallyClientService
{
    /// <summary>
    /// Verifies Tally is reachable at the supplied URL. Returns ConnectionSuccessful=false with a
    /// human-readable message when it is not.
    /// </summary>
    Task<TallyConnectionTestResult> TestConnectionAsync(string tallyUrl, CancellationToken ct = default);

    /// <summary>
    /// Returns the company names currently open in Tally.
    /// </summary>
    Task<IReadOnlyList<string>> GetOpenCompaniesAsync(string tallyUrl, CancellationToken ct = default);

    /// <summary>
    /// Exports the masters of the specified Tally company as an XML stream.
    /// </summary>
    Task<Stream> ExportMastersXmlStreamAsync(string tallyUrl, string companyName, long? fromAlterId = null, CancellationToken ct = default);

    /// <summary>
    /// Exports the vouchers of the specified Tally company for the optional from/to date filter as an
    /// XML stream.
    /// </summary>
    Task<Stream> ExportVouchersXmlStreamAsync(
        string tallyUrl,
        string companyName,
        DateTime? fromDate = null,
        DateTime? toDate = null,
        long? fromAlterId = null,
        CancellationToken ct = default);

    /// <summary>
    /// Returns null when the company's last voucher date is not found.
    /// </summary>
    Task<DateTime?> GetCompanyLastVoucherDateAsync(string tallyUrl, string companyName, CancellationToken ct = default);

    /// <summary>
    /// Posts ready-made import XML to Tally.
    /// </summary>
    Task<TallyPushResult> PushImportDataToTallyAsync(string tallyUrl, string importXml, CancellationToken ct = default);

    /// <summary>
    /// Returns the keys of vouchers already present in a Tally company within the optional from/to
    /// date window.
    /// </summary>
    Task<HashSet<string>> GetExistingVoucherKeysAsync(string tallyUrl, string companyName, DateTime? fromDate = null, DateTime? toDate = null, CancellationToken ct = default);
}
