/*
 * Builds the invoice edit policy view for one company. It loads the company read-only, asks
 * InvoiceEditGate for its managers and IOtpSender to describe the delivery channel, then combines
 * the stored approval mode, manager counts and channel status into one InvoiceEditPolicyDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Auth;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.EditApproval;

public sealed class GetInvoiceEditPolicyQueryHandler
    : IRequestHandler<GetInvoiceEditPolicyQuery, InvoiceEditPolicyDto>
{
    private readonly IApplicationDbContext _db;
    private readonly InvoiceEditGate _gate;
    private readonly IOtpSender _sender;

    public GetInvoiceEditPolicyQueryHandler(
        IApplicationDbContext db,
        InvoiceEditGate gate,
        IOtpSender sender)
    {
        _db = db;
        _gate = gate;
        _sender = sender;
    }

    public async Task<InvoiceEditPolicyDto> Handle(
        GetInvoiceEditPolicyQuery request, CancellationToken ct)
    {
        // An unknown company id throws NotFoundException instead of yielding a default policy.
        var company = await _db.Companies.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == request.CompanyId, ct)
            ?? throw new NotFoundException("Company", request.CompanyId);

        var managers = await _gate.ManagersAsync(request.CompanyId, ct);
        var channel = _sender.Describe(company);

        return new InvoiceEditPolicyDto(
            company.InvoiceEditApproval,
            managers.Count,
            // Same phone normalisation as authentication.
            managers.Count(m =>
                Features.Auth.PhoneNumbers.Last10(m.PhoneNumber).Length == 10),
            channel.IsConfigured,
            channel.Message);
    }
}
