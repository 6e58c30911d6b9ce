/*
 * Guards voucher update, cancel and delete commands in the MediatR pipeline. Any other request, a
 * request with no current user id, or a user the gate counts as a manager goes straight to the
 * handler. Otherwise it asks InvoiceEditGate whether approval is required and, if it is, needs an
 * approval in InvoiceEditApprovalStore matching this company, voucher and user. The store's
 * Consume runs only after the handler returns.
 */
using System;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;

namespace BranoRel.Application.Features.Vouchers.EditApproval;

/// <summary>
/// Stops a manager-gated voucher change unless a manager has recently signed off on it.
/// </summary>
public sealed class InvoiceEditApprovalBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
{
    private readonly InvoiceEditGate _gate;

    private readonly InvoiceEditApprovalStore _store;

    private readonly ICurrentUserService _user;

    public InvoiceEditApprovalBehavior(InvoiceEditGate gate, InvoiceEditApprovalStore store, ICurrentUserService user)
    {
        this._gate = gate;
        this._store = store;
        this._user = user;
    }

    public async System.Threading.Tasks.Task<TResponse> Handle(TRequest request, 
        RequestHandlerDelegate<TResponse> next, System.Threading.CancellationToken cancellationToken)
    {
        (Guid CompanyId, Guid VoucherId, string Action)? tuple = request switch
        {
            UpdateVoucherCommand updateVoucherCommand => (updateVoucherCommand.CompanyId, updateVoucherCommand.VoucherId, "change"),
            CancelVoucherCommand cancelVoucherCommand => (cancelVoucherCommand.CompanyId, cancelVoucherCommand.VoucherId, "cancel"),
            DeleteVoucherCommand deleteVoucherCommand => (deleteVoucherCommand.CompanyId, deleteVoucherCommand.VoucherId, "delete"),
            _ => null,
        };
        // The pattern match also binds the current user's id to item, which keys the store lookups
        // below.
        if (!tuple.HasValue || _user.UserId is not Guid item || _gate.UserIsManager)
        {
            return await next();
        }

        (Guid CompanyId, Guid VoucherId, string Action) valueOrDefault = tuple.GetValueOrDefault();
        // CheckAsync throws NotFoundException when the voucher does not exist in this company, so
        // such a request fails here before reaching the handler.
        InvoiceEditGate.Target target = await _gate.CheckAsync(valueOrDefault.CompanyId, valueOrDefault.VoucherId, cancellationToken);
        if (!target.Required)
        {
            return await next();
        }

        if (_store.FindApproval(valueOrDefault.CompanyId, valueOrDefault.VoucherId, item) == null)
        {
            // The wording follows the company's mode; any mode other than the two named ones gets
            // the text offering both sign-in and a one-time code.
            string text =
                $"Invoice {target.Voucher.VoucherNumber} is saved - to {valueOrDefault.Action} it you need a manager's approval " + target.Mode switch
                {
                    InvoiceEditApprovalMode.ManagerPassword => "(the manager signs in here).",
                    InvoiceEditApprovalMode.ManagerOtp => "(a one-time code sent to the manager's mobile).",
                    _ => "(the manager signs in here, or a one-time code sent to the manager's mobile).",
                };
            throw new ForbiddenException(text, "InvoiceEditApprovalRequired");
        }

        // Because next runs first, a handler that throws never reaches Consume, and the approval
        // stays in the store.
        TResponse result = await next();
        _store.Consume(valueOrDefault.CompanyId, valueOrDefault.VoucherId, item);
        return result;
    }
}
