/*
 * Reports whether a company has an active GSTR session. The handler loads the company, throwing
 * NotFoundException when the id does not match. It then asks the GSP client for the session state
 * and wraps that boolean in a DTO.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.Compliance.Queries;

public record GstrSessionStatusDto(bool IsConnected);

public record GetGstrSessionStatusQuery(Guid CompanyId) : IRequest<GstrSessionStatusDto>, ICompanyScopedRequest;

public class GetGstrSessionStatusQueryHandler : IRequestHandler<GetGstrSessionStatusQuery, GstrSessionStatusDto>
{
    private readonly IApplicationDbContext _db;
    private readonly IGspClient _gspClient;

    public GetGstrSessionStatusQueryHandler(IApplicationDbContext db, IGspClient gspClient)
    {
        _db = db;
        _gspClient = gspClient;
    }

    public async Task<GstrSessionStatusDto> Handle(GetGstrSessionStatusQuery request, CancellationToken ct)
    {
        var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(Company), request.CompanyId);

        // The full company entity is passed to the client rather than just its id.
        var isConnected = await _gspClient.HasActiveGstrSessionAsync(company, ct);
        return new GstrSessionStatusDto(isConnected);
    }
}
