/*
 * Applies a company's reward point settings in one request. The validator requires a company id
 * and rejects negative rates and thresholds. The handler gets the settings from
 * RewardPointsSettingsHelper.GetOrCreateAsync, passes every request value to the entity's Update
 * method, saves through the database context, and then maps the entity to the returned DTO.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Loyalty.Common;
using BranoRel.Application.Features.Loyalty.Dtos;
using BranoRel.Domain.Enums;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Loyalty.Commands;

public record UpdateRewardPointsSettingsCommand(
    Guid CompanyId,
    decimal PointsPerRupee,
    decimal RedemptionRupeesPerPoint,
    int MinRedeemablePoints,
    bool IsEnabled,
    PointCalculationBasis CalculationBasis,
    decimal PointsPerRupeeOfGrossProfit,
    Guid? EligibleStockGroupId,
    Guid? EligibleAccountGroupId) : IRequest<RewardPointsSettingDto>, ICompanyScopedRequest;

public class UpdateRewardPointsSettingsCommandValidator : AbstractValidator<UpdateRewardPointsSettingsCommand>
{
    public UpdateRewardPointsSettingsCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        // These rules only reject negatives, so a rate of 0 passes; for example, PointsPerRupee =
        // 0 is valid input.
        RuleFor(x => x.PointsPerRupee).GreaterThanOrEqualTo(0);
        RuleFor(x => x.RedemptionRupeesPerPoint).GreaterThanOrEqualTo(0);
        RuleFor(x => x.MinRedeemablePoints).GreaterThanOrEqualTo(0);
        RuleFor(x => x.PointsPerRupeeOfGrossProfit).GreaterThanOrEqualTo(0);
    }
}

public class UpdateRewardPointsSettingsCommandHandler : IRequestHandler<UpdateRewardPointsSettingsCommand, RewardPointsSettingDto>
{
    private readonly IApplicationDbContext _db;
    public UpdateRewardPointsSettingsCommandHandler(IApplicationDbContext db) { _db = db; }

    public async Task<RewardPointsSettingDto> Handle(UpdateRewardPointsSettingsCommand request, CancellationToken ct)
    {
        // The entity returned here is the one that Update changes and SaveChangesAsync persists,
        // so both calls must work on this same instance.
        var settings = await RewardPointsSettingsHelper.GetOrCreateAsync(_db, request.CompanyId, ct);
        // Every request value is passed, including null group ids, so the caller must send the
        // full settings each time rather than only the fields that changed.
        settings.Update(
            request.PointsPerRupee,
            request.RedemptionRupeesPerPoint,
            request.MinRedeemablePoints,
            request.IsEnabled,
            request.CalculationBasis,
            request.PointsPerRupeeOfGrossProfit,
            request.EligibleStockGroupId,
            request.EligibleAccountGroupId);
        await _db.SaveChangesAsync(ct);

        // The DTO is read back from the entity after Update and the save, so it shows the values
        // as stored, not simply the raw request.
        return new RewardPointsSettingDto(settings.CompanyId, settings.PointsPerRupee,
            settings.RedemptionRupeesPerPoint, settings.MinRedeemablePoints, settings.IsEnabled,
            settings.CalculationBasis, settings.PointsPerRupeeOfGrossProfit,
            settings.EligibleStockGroupId, settings.EligibleAccountGroupId);
    }
}
