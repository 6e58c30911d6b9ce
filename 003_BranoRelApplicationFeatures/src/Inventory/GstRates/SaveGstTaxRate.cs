/*
 * Saves a GST rate slab for a company. With an id, it loads that slab scoped to the company, so
 * another company's id is not found; without one, it creates and adds a slab. Both paths then
 * apply the rate, description and active flag and save. Finally they count the company's stock
 * items at the saved rate for the returned summary.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Inventory;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Shared.Exceptions;
namespace BranoRel.Application.Features.Inventory.GstRates;
/// <summary>
/// Adds a slab (no GstTaxRateId) or edits the company's slab with that id.
/// </summary>
public sealed record SaveGstTaxRateCommand(Guid CompanyId, Guid? GstTaxRateId, decimal RatePercent, string? Description, bool IsActive)
    : IRequest<GstTaxRateDto>, ICompanyScopedRequest;
public sealed class SaveGstTaxRateCommandHandler : IRequestHandler<SaveGstTaxRateCommand, GstTaxRateDto>
{
    private readonly IApplicationDbContext _db;

    public SaveGstTaxRateCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<GstTaxRateDto> Handle(SaveGstTaxRateCommand request, CancellationToken ct)
    {
        GstTaxRate entity;
        if (request.GstTaxRateId is { } id)
        {
            entity = await _db.GstTaxRates
                .FirstOrDefaultAsync(r => r.Id == id && r.CompanyId == request.CompanyId, ct)
                ?? throw new NotFoundException(nameof(GstTaxRate), id);
        }
        else
        {
            entity = new GstTaxRate(request.CompanyId, request.RatePercent, request.Description);
            _db.GstTaxRates.Add(entity);
        }
        // Set also runs on a new slab because the constructor takes no active flag; this is how
        // IsActive reaches a new slab.
        entity.Set(request.RatePercent, request.Description, request.IsActive);
        await _db.SaveChangesAsync(ct);

        // The count runs after saving and matches items by exact rate, so an edit that changes the
        // rate counts the items at the new rate.
        var items = await _db.StockItems.CountAsync(
            s => s.CompanyId == request.CompanyId && s.GstRatePercent == entity.RatePercent, ct);
        return new GstTaxRateDto(entity.Id, entity.RatePercent, entity.Description,
            false, entity.IsActive, items,
            StandardGstRates.IsPortalRate(entity.RatePercent));
    }
}
