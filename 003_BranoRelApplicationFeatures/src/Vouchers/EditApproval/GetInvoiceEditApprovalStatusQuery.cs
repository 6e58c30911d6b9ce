/*
 * Answers a request for a voucher's edit-approval status by passing the company and voucher ids,
 * along with the injected approval store, to InvoiceEditGate.StatusAsync, which does every lookup.
 */
using System;
using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.Vouchers.EditApproval;

public sealed record GetInvoiceEditApprovalStatusQuery(Guid CompanyId, Guid VoucherId) : IRequest<InvoiceEditApprovalStatusDto>, ICompanyScopedRequest;

public sealed class GetInvoiceEditApprovalStatusQueryHandler : IRequestHandler<GetInvoiceEditApprovalStatusQuery, InvoiceEditApprovalStatusDto>
{
    private readonly InvoiceEditGate _gate;

    private readonly InvoiceEditApprovalStore _store;

    public GetInvoiceEditApprovalStatusQueryHandler(InvoiceEditGate gate, InvoiceEditApprovalStore store)
    {
        this._gate = gate;
        this._store = store;
    }

    public System.Threading.Tasks.Task<InvoiceEditApprovalStatusDto> Handle(GetInvoiceEditApprovalStatusQuery request, System.Threading.CancellationToken ct)
    {
        // Nothing is computed here; the handler only supplies the store so the gate can report any
        // current approval and pending one-time-code challenge.
        return _gate.StatusAsync(request.CompanyId, request.VoucherId, _store, ct);
    }
}
