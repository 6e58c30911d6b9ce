using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.Vouchers.Commands;

/// <summary>
/// Cancels the IRN behind a voucher through the company's configured GSP.
/// </summary>
public record CancelEInvoiceViaGspCommand(
    Guid CompanyId,
    Guid VoucherId,
    string CancelReasonCode,
    string? Remarks) : IRequest<Unit>, ICompanyScopedRequest;
