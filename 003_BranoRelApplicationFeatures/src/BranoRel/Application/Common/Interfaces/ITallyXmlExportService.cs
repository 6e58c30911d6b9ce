namespace BranoRel.Application.Common.Interfaces;

/// <summary>
/// Builds XML for import into Tally. The optional scope narrows what is exported.
/// </summary>
public interface ITallyXmlExportService
{
    /// <summary>
    /// withoutInventory leaves out stock-related masters.
    /// </summary>
    Task<string> GenerateMastersXmlAsync(Guid companyId, bool withoutInventory = false, CancellationToken ct = default, TallyExportScope? scope = null);

    /// <summary>
    /// Batched counterpart of GenerateMastersXmlAsync: splits the masters import into independently
    /// posted chunks of at most batchSize entries, so a single bad row's failure stays within its own
    /// chunk.
    /// </summary>
    Task<List<string>> GenerateMastersXmlBatchesAsync(Guid companyId, int batchSize, bool withoutInventory = false, CancellationToken ct = default, TallyExportScope? scope = null);

    /// <summary>
    /// voucherIds limits the export to listed vouchers. modifiedSince enables incremental export.
    /// Vouchers that came from Tally are excluded unless includeTallyImported is set, so the same
    /// entries are not imported back.
    /// </summary>
    Task<string> GenerateVouchersXmlAsync(Guid companyId, DateTime? fromDate = null, DateTime? toDate = null, IReadOnlyList<Guid>? voucherIds = null, bool withoutInventory = false, DateTimeOffset? modifiedSince = null, bool includeTallyImported = false, CancellationToken ct = default, TallyExportScope? scope = null);
    /// <summary>
    /// Masters and vouchers together in a single XML document.
    /// </summary>
    Task<string> GenerateFullExportXmlAsync(Guid companyId, DateTime? fromDate = null, DateTime? toDate = null, bool withoutInventory = false, CancellationToken ct = default, TallyExportScope? scope = null);
}
