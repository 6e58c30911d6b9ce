using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.Compliance.Commands;

/// <summary>
/// Historical E-Invoice backfill. Creates the missing
/// <c>EInvoiceRecord</c> for every POSTED SALES/DEBIT_NOTE voucher of the caller's company by
/// delegating each voucher to <see cref="AutoGenerateEInvoiceRecordCommand"/>.
/// Idempotent: vouchers that already carry an e-invoice record are untouched, so re-running is safe.
/// <para>
/// Company is derived from the request: the query corpus is filtered to
/// <c>request.CompanyId</c>, which the handler then passes to the per-row command.
/// </para>
/// </summary>
public record BackfillEInvoiceRecordsCommand(Guid CompanyId) : IRequest<BackfillEInvoiceRecordsResultDto>, ICompanyScopedRequest;

/// <summary>Result of <see cref="BackfillEInvoiceRecordsCommand"/>.</summary>
/// <param name="Provisioned">Vouchers for which the per-row provisioning reported success
///     (i.e. an <c>EInvoiceRecord</c> now exists).</param>
/// <param name="Skipped">Vouchers for which the per-row provisioning produced no record or
///     failed.</param>
/// <param name="CandidateVouchers">POSTED SALES/DEBIT_NOTE vouchers in this company that carried
///     no <c>EInvoiceRecord</c> at the start of the run (<c>Provisioned + Skipped</c>).</param>
public record BackfillEInvoiceRecordsResultDto(int CandidateVouchers, int Provisioned, int Skipped);
