/*
 * Creates or updates a company's whole-invoice band, which pairs a minimum GP percent with a
 * points-per-thousand-rupees rate. The handler first rejects a second band at the same percent in
 * the same company, then either loads and updates the band named by Id or adds a new one. It saves
 * and returns a DTO built from the saved entity.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Loyalty.Dtos;
using BranoRel.Domain.Entities.Loyalty;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Loyalty.Commands;

public class UpsertRewardPointsInvoiceGpTierBandCommandHandler : IRequestHandler<UpsertRewardPointsInvoiceGpTierBandCommand, RewardPointsInvoiceGpTierBandDto>
{
    private readonly IApplicationDbContext _db;
    public UpsertRewardPointsInvoiceGpTierBandCommandHandler(IApplicationDbContext db) { _db = db; }

    public async Task<RewardPointsInvoiceGpTierBandDto> Handle(UpsertRewardPointsInvoiceGpTierBandCommand request, CancellationToken ct)
    {
        // When updating, the band's own Id is excluded, so re-saving band 7 at its current 10%
        // passes, while moving it onto another band's 10% fails.
        var dup = await _db.RewardPointsInvoiceGpTierBands.AnyAsync(b =>
            b.CompanyId == request.CompanyId
            && b.MinGpPercent == request.MinGpPercent
            && (request.Id == null || b.Id != request.Id.Value), ct);
        if (dup) throw new ValidationException($"A whole-invoice band at {request.MinGpPercent}% GP already exists.");

        RewardPointsInvoiceGpTierBand entity;
        if (request.Id.HasValue)
        {
            // The CompanyId filter makes an Id belonging to another company surface as NotFound
            // rather than being edited.
            entity = await _db.RewardPointsInvoiceGpTierBands.FirstOrDefaultAsync(b => b.Id == request.Id.Value && b.CompanyId == request.CompanyId, ct)
                ?? throw new NotFoundException(nameof(RewardPointsInvoiceGpTierBand), request.Id.Value);
            entity.Update(request.MinGpPercent, request.PointsPerThousandRupees);
        }
        else
        {
            entity = new RewardPointsInvoiceGpTierBand(request.CompanyId, request.MinGpPercent, request.PointsPerThousandRupees);
            _db.RewardPointsInvoiceGpTierBands.Add(entity);
        }
        await _db.SaveChangesAsync(ct);
        return new RewardPointsInvoiceGpTierBandDto(entity.Id, entity.MinGpPercent, entity.PointsPerThousandRupees);
    }
}
