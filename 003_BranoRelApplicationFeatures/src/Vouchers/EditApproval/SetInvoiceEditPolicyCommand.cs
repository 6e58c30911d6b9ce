/*
 * Changes a company's invoice edit approval mode and answers with the refreshed policy. The
 * handler loads the tracked company, applies the mode through its domain method and saves, then
 * reuses GetInvoiceEditPolicyQuery through MediatR so both operations return the same result.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.EditApproval;

/// <summary>
/// Sets the company's invoice edit approval mode and returns the
/// resulting policy.
/// </summary>
public sealed record SetInvoiceEditPolicyCommand(
    Guid CompanyId,
    InvoiceEditApprovalMode Mode) : IRequest<InvoiceEditPolicyDto>, ICompanyScopedRequest;

public sealed class SetInvoiceEditPolicyCommandHandler
    : IRequestHandler<SetInvoiceEditPolicyCommand, InvoiceEditPolicyDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ISender _mediator;

    public SetInvoiceEditPolicyCommandHandler(
        IApplicationDbContext db, ISender mediator)
    {
        _db = db;
        _mediator = mediator;
    }

    public async Task<InvoiceEditPolicyDto> Handle(
        SetInvoiceEditPolicyCommand request, CancellationToken ct)
    {
        // Loaded with tracking, unlike in the query handler, so SaveChangesAsync picks up the
        // change made by ConfigureInvoiceEditApproval.
        var company = await _db.Companies
            .FirstOrDefaultAsync(c => c.Id == request.CompanyId, ct)
            ?? throw new NotFoundException("Company", request.CompanyId);

        company.ConfigureInvoiceEditApproval(request.Mode);
        await _db.SaveChangesAsync(ct);

        // Sent only after saving, because the query reads the company from the database and would
        // otherwise report the old mode.
        return await _mediator.Send(new GetInvoiceEditPolicyQuery(request.CompanyId), ct);
    }
}
