/*
 * Creates or edits a company's reward-points band that pairs a minimum GP percent in one stock
 * item group with points per thousand rupees. The handler first checks that the group belongs to
 * the company and that no other band in that group has the same minimum GP. It then either loads
 * and updates the band named by Id or adds a new one. After one save it returns a DTO that carries
 * the group's name.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Loyalty.Dtos;
using BranoRel.Domain.Entities.Loyalty;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Loyalty.Commands;

public class UpsertRewardPointsGpTierBandCommandHandler
    : IRequestHandler<UpsertRewardPointsGpTierBandCommand, RewardPointsGpTierBandDto>
{
    private readonly IApplicationDbContext _db;
    public UpsertRewardPointsGpTierBandCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<RewardPointsGpTierBandDto> Handle(UpsertRewardPointsGpTierBandCommand request, CancellationToken ct)
    {
        // The company filter means a group owned by another company is reported as not found, and
        // the loaded group is kept only so its Name can go into the result.
        var group = await _db.StockItemGroups.FirstOrDefaultAsync(
            g => g.Id == request.StockItemGroupId && g.CompanyId == request.CompanyId, ct)
                ?? throw new NotFoundException(nameof(StockItemGroup), request.StockItemGroupId);

        // New band OR edit must not collide on (group, min GP).
        var duplicate = await _db.RewardPointsGpTierBands.AnyAsync(b =>
            b.CompanyId == request.CompanyId
            && b.StockItemGroupId == request.StockItemGroupId
            && b.MinGpPercent == request.MinGpPercent
            && (request.Id == null || b.Id != request.Id.Value), ct);
        // For example, if a band at 20% exists, a new request at 20% is rejected, while re-saving
        // that same band at 20% passes because its own Id is excluded.
        if (duplicate)
            throw new ValidationException($"A band at {request.MinGpPercent}% GP already exists for this Stock Group.");

        RewardPointsGpTierBand band;
        if (request.Id.HasValue)
        {
            // An Id from another company gives NotFound rather than editing that band.
            band = await _db.RewardPointsGpTierBands.FirstOrDefaultAsync(
                b => b.Id == request.Id.Value && b.CompanyId == request.CompanyId, ct)
                   ?? throw new NotFoundException(nameof(RewardPointsGpTierBand), request.Id.Value);
            band.Update(request.MinGpPercent, request.PointsPerThousandRupees);
        }
        else
        {
            band = new RewardPointsGpTierBand(request.CompanyId, request.StockItemGroupId,
                request.MinGpPercent, request.PointsPerThousandRupees);
            _db.RewardPointsGpTierBands.Add(band);
        }

        // One save commits either the update or the insert, and the DTO is then built from the
        // band's own values.
        await _db.SaveChangesAsync(ct);
        return new RewardPointsGpTierBandDto(band.Id, band.StockItemGroupId, group.Name,
            band.MinGpPercent, band.PointsPerThousandRupees);
    }
}
