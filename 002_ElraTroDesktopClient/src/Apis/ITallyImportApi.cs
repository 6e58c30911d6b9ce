/*
 * Declares calls that send Tally XML for a company and complete with import, analysis, audit or
 * parity results. Master import, voucher analysis, voucher import and master audit each come as a
 * pair. One call in each pair takes raw bytes and the other takes XML text, with the same fileName
 * default and options. Further calls read the ERP voucher range, cancel vouchers or report parity
 * issues through request objects, and page through or update sync issues.
 */
using BranoRel.Application.Features.TallyImport.Dtos;

namespace ElraTro.Desktop.Client.Apis;

public interface ITallyImportApi
{
    Task<TallyMastersImportResultDto>  ImportMastersAsync(Guid companyId, byte[] xmlBytes, string fileName = "masters.xml", bool? ledgerOnly = null, CancellationToken ct = default);
    Task<TallyMastersImportResultDto>  ImportMastersXmlAsync(Guid companyId, string xmlContent, string fileName = "masters.xml", bool? ledgerOnly = null, CancellationToken ct = default);
    Task<TallyVouchersAnalysisDto>     AnalyzeVouchersAsync(Guid companyId, byte[] xmlBytes, string fileName = "vouchers.xml", CancellationToken ct = default);
    Task<TallyVouchersAnalysisDto>     AnalyzeVouchersXmlAsync(Guid companyId, string xmlContent, string fileName = "vouchers.xml", CancellationToken ct = default);
    /// <summary>
    /// auditFrom, auditTo, audit and ledgerOnly are all optional; passing them by name avoids
    /// swapping the two adjacent dates.
    /// </summary>
    Task<TallyVouchersImportResultDto> ImportVouchersAsync(Guid companyId, byte[] xmlBytes,   string fileName = "vouchers.xml",   DateOnly? auditFrom = null, DateOnly? auditTo = null, string? audit = null, bool? ledgerOnly = null, CancellationToken ct = default);
    Task<TallyVouchersImportResultDto> ImportVouchersXmlAsync(Guid companyId, string xmlContent,  string fileName = "vouchers.xml",   DateOnly? auditFrom = null, DateOnly? auditTo = null, string? audit = null, bool? ledgerOnly = null, CancellationToken ct = default);
    Task<TallyErpVoucherRangeDto>      GetErpVoucherRangeAsync(Guid companyId, CancellationToken ct = default);
    Task<TallyParityApplyResultDto>    CancelVouchersNotInTallyAsync(Guid companyId, TallyParityCancelRequest request, CancellationToken ct = default);
    Task<TallyParityReportResultDto>   ReportParityIssuesAsync(Guid companyId, TallyParityReportRequest request, CancellationToken ct = default);
    /// <summary>
    /// All filters are optional; skip and take page the list, starting at 0 with pages of 200 by
    /// default.
    /// </summary>
    Task<TallySyncIssueListDto>        GetSyncIssuesAsync(Guid companyId, string? status = null, string? kind = null, DateOnly? from = null, DateOnly? to = null, string? search = null, int skip = 0, int take = 200, CancellationToken ct = default);
    Task<TallySyncIssueActionResultDto> UpdateSyncIssuesAsync(Guid companyId, UpdateTallySyncIssuesRequest request, CancellationToken ct = default);
    /// <summary>
    /// apply defaults to false, so callers must set it explicitly to request applying the audit.
    /// </summary>
    Task<TallyMastersAuditDto>         AuditMastersAsync(Guid companyId, byte[] xmlBytes, string fileName = "masters.xml", bool apply = false, bool? ledgerOnly = null, CancellationToken ct = default);
    Task<TallyMastersAuditDto>         AuditMastersXmlAsync(Guid companyId, string xmlContent, string fileName = "masters.xml", bool apply = false, bool? ledgerOnly = null, CancellationToken ct = default);
}
