/*
 * Returns one company's party order setting. The handler passes the request's company id to the
 * shared settings helper, then copies the record's company id and strict credit limit flag into a
 * DTO.
 */
using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PartyPortal.Common;
using BranoRel.Application.Features.PartyPortal.Dtos;

namespace BranoRel.Application.Features.PartyPortal.Queries;

/// <summary>
/// CompanyId is the only input; the handler reads nothing else from the request.
/// </summary>
public record GetPartyOrderSettingQuery(Guid CompanyId)
    : IRequest<PartyOrderSettingDto>, ICompanyScopedRequest;

public class GetPartyOrderSettingQueryHandler : IRequestHandler<GetPartyOrderSettingQuery, PartyOrderSettingDto>
{
    private readonly IApplicationDbContext _db;

    public GetPartyOrderSettingQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<PartyOrderSettingDto> Handle(GetPartyOrderSettingQuery request, CancellationToken ct)
    {
        var setting = await PartyOrderSettingsHelper.GetOrCreateAsync(_db, request.CompanyId, ct);
        return new PartyOrderSettingDto(setting.CompanyId, setting.StrictCreditLimitEnforcement);
    }
}
