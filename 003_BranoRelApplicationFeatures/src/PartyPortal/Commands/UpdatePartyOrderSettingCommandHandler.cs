/*
 * Stores a company's strict credit-limit flag. It fetches the company's setting, or has
 * PartyOrderSettingsHelper create one, then applies the flag and saves. Finally it returns the
 * values held by the entity.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PartyPortal.Common;
using BranoRel.Application.Features.PartyPortal.Dtos;
using MediatR;

namespace BranoRel.Application.Features.PartyPortal.Commands;

public class UpdatePartyOrderSettingCommandHandler : IRequestHandler<UpdatePartyOrderSettingCommand, PartyOrderSettingDto>
{
    private readonly IApplicationDbContext _db;

    public UpdatePartyOrderSettingCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<PartyOrderSettingDto> Handle(UpdatePartyOrderSettingCommand request, CancellationToken ct)
    {
        var setting = await PartyOrderSettingsHelper.GetOrCreateAsync(_db, request.CompanyId, ct);
        setting.Update(request.StrictCreditLimitEnforcement);
        await _db.SaveChangesAsync(ct);

        // Built from the entity after saving, so the DTO reports what Update stored rather than
        // echoing the request.
        return new PartyOrderSettingDto(setting.CompanyId, setting.StrictCreditLimitEnforcement);
    }
}
