/*
 * Loads the request's company and passes the entity to the GSP client to start an OTP request for
 * GSTR filing, with no database writes.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Compliance.Commands;

/// <summary>
/// Handler for <see cref="RequestGstrOtpCommand"/>.
/// Loads the company by id, then delegates OTP initiation to IGspClient.
/// </summary>
public class RequestGstrOtpCommandHandler : IRequestHandler<RequestGstrOtpCommand, Unit>
{
    private readonly IApplicationDbContext _db;
    private readonly IGspClient _gspClient;

    public RequestGstrOtpCommandHandler(IApplicationDbContext db, IGspClient gspClient)
    {
        _db = db;
        _gspClient = gspClient;
    }

    public async Task<Unit> Handle(RequestGstrOtpCommand request, CancellationToken ct)
    {
        // The lookup matches on id alone; an unknown id throws NotFoundException, so the portal is
        // never contacted for a missing company.
        var company = await _db.Companies
            .FirstOrDefaultAsync(c => c.Id == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(Company), request.CompanyId);

        // The client receives the whole loaded company entity, not just its id.
        await _gspClient.RequestGstrOtpAsync(company, ct);

        return Unit.Value;
    }
}
