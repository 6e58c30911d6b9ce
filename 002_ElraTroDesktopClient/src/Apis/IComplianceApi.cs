/*
 * Declares the compliance calls a desktop screen can make against the server. These cover GST
 * return reports, GSTR-2B reconciliation, the TDS/TCS and register reports, the GSTR OTP session,
 * and per-voucher e-Invoice and e-Way Bill generation, acknowledgement and cancellation. The last
 * three members have default bodies, so an implementation may leave them out. If it does,
 * GetGstinsAsync yields an empty list, while the GST file download and the fix call throw
 * NotSupportedException. ComplianceApiClient implements all three, so those defaults apply only to
 * other implementations.
 */
using System.Collections.Generic;
using System.Net.Http.Json;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Compliance.Dtos;
using BranoRel.Application.Features.Vouchers.Dtos;

namespace ElraTro.Desktop.Client.Apis;

public interface IComplianceApi
{
    Task<Gstr1Dto> GetGstr1Async(Guid companyId, DateOnly fromDate, DateOnly toDate, string? gstin = null, CancellationToken ct = default);
    Task<Gstr3bDto> GetGstr3bAsync(Guid companyId, DateOnly fromDate, DateOnly toDate, string? gstin = null, CancellationToken ct = default);
    /// <summary>
    /// The portal entries are the rows to compare against the company's own data; ParseGstr2bCsv
    /// produces this list type.
    /// </summary>
    Task<Gstr2bReconciliationResultDto> ReconcileGstr2bAsync(Guid companyId, DateOnly fromDate, DateOnly toDate, IReadOnlyList<Gstr2bEntryDto> portalEntries, string? gstin = null, CancellationToken ct = default);
    Task<TdsTcsReportDto> GetTdsTcsAsync(Guid companyId, DateOnly fromDate, DateOnly toDate, CancellationToken ct = default);
    Task<EInvoiceRegisterDto> GetEInvoiceRegisterAsync(Guid companyId, DateOnly fromDate, DateOnly toDate, CancellationToken ct = default);
    Task<EWayBillRegisterDto> GetEWayBillRegisterAsync(Guid companyId, DateOnly fromDate, DateOnly toDate, CancellationToken ct = default);
    
    /// <summary>
    /// These three members make up the OTP session group. The interface imposes no call order
    /// between requesting, verifying and checking the session.
    /// </summary>
    Task RequestGstrOtpAsync(Guid companyId, CancellationToken ct = default);
    Task<DateTimeOffset> VerifyGstrOtpAsync(Guid companyId, string otp, CancellationToken ct = default);
    Task<BranoRel.Application.Features.Compliance.Queries.GstrSessionStatusDto> GetGstrSessionStatusAsync(Guid companyId, CancellationToken ct = default);
    
    /// <summary>
    /// Per-voucher calls take the voucher's id. The e-Way Bill acknowledge and cancel calls also
    /// need the id of a specific e-Way Bill record.
    /// </summary>
    Task<EInvoiceDto> GetEInvoiceJsonAsync(Guid companyId, Guid voucherId, CancellationToken ct = default);
    Task<EWayBillDto> GenerateEWayBillJsonAsync(Guid companyId, Guid voucherId, EWayBillTransportDetails transport, CancellationToken ct = default);
    Task AcknowledgeEInvoiceAsync(Guid companyId, Guid voucherId, string irn, string? irnAckNo = null, DateOnly? irnAckDate = null, string? irnQrCode = null, CancellationToken ct = default);
    Task CancelEInvoiceAsync(Guid companyId, Guid voucherId, string reason, CancellationToken ct = default);
    Task AcknowledgeEWayBillAsync(Guid companyId, Guid voucherId, Guid recordId, string ewbNumber, DateOnly ewbDate, DateOnly? validUpto = null, CancellationToken ct = default);
    Task CancelEWayBillAsync(Guid companyId, Guid voucherId, Guid recordId, string reason, CancellationToken ct = default);

    /// <summary>
    /// The GSP calls return command result DTOs, not the JSON that GetEInvoiceJsonAsync and
    /// GenerateEWayBillJsonAsync return.
    /// </summary>
    Task<BranoRel.Application.Features.Vouchers.Commands.EInvoiceGspResultDto> GenerateEInvoiceViaGspAsync(Guid companyId, Guid voucherId, CancellationToken ct = default);
    Task<BranoRel.Application.Features.Vouchers.Commands.GspEWayBillResultDto> GenerateEWayBillViaGspAsync(Guid companyId, Guid voucherId, EWayBillTransportDetails transport, CancellationToken ct = default);

    /// <summary>GSTINs set up on the company for the GST returns' "Show data for" switcher.</summary>
    Task<List<GstinOptionDto>> GetGstinsAsync(Guid companyId, CancellationToken ct = default)
        => Task.FromResult(new List<GstinOptionDto>());

    /// <summary>Builds a GST return file (return path, e.g.
    /// <c>api/v1/companies/{id}/reports/gstr1-json</c>) from the company's data.
    /// Returns the filename and the file's bytes.</summary>
    Task<(string FileName, byte[] Bytes)> DownloadGstFileAsync(Guid companyId, string returnPath, DateOnly fromDate, DateOnly toDate, string? gstin = null, CancellationToken ct = default)
        => throw new NotSupportedException("This server cannot build the GST CSV files - update the server.");

    /// <summary>Applies the fixes from the Fix GST data screen in place.</summary>
    Task<BranoRel.Application.Features.Compliance.Gstr1Fix.GstFixResultDto> ApplyGstr1FixesAsync(
        Guid companyId,
        IReadOnlyList<BranoRel.Application.Features.Compliance.Gstr1Fix.GstVoucherFixInput> vouchers,
        IReadOnlyList<BranoRel.Application.Features.Compliance.Gstr1Fix.GstItemFixInput> items,
        CancellationToken ct = default)
        => throw new NotSupportedException("This server does not support fixing GST data in place - update the server.");
}
