/*
 * Reads and changes a company's abnormal purchase-rate alert flag and percentage through MediatR
 * requests. The query copies the company's two alert fields into a DTO. The command applies new
 * values through the entity's own method, saves them, and returns the stored values. Both handlers
 * throw NotFoundException when no company matches the id. The validator limits Percent to the
 * range 0 to 100 inclusive.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.RateHistory;

/// <summary>Company-level alert settings for abnormal purchase rates.</summary>
public sealed record PurchaseRateAlertSettingsDto(bool Enabled, decimal Percent);

/// <summary>Reads a company's purchase-rate alert settings.</summary>
public sealed record GetPurchaseRateAlertSettingsQuery(Guid CompanyId) : IRequest<PurchaseRateAlertSettingsDto>, ICompanyScopedRequest;

public sealed class GetPurchaseRateAlertSettingsQueryHandler : IRequestHandler<GetPurchaseRateAlertSettingsQuery, PurchaseRateAlertSettingsDto>
{
    private readonly IApplicationDbContext _db;
    public GetPurchaseRateAlertSettingsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<PurchaseRateAlertSettingsDto> Handle(GetPurchaseRateAlertSettingsQuery request, CancellationToken ct)
    {
        // AsNoTracking fits this read-only path, because the entity is only copied into the DTO
        // and never saved.
        var company = await _db.Companies.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == request.CompanyId, ct)
            ?? throw new NotFoundException("Company", request.CompanyId);
        return new PurchaseRateAlertSettingsDto(company.PurchaseRateAlertEnabled, company.PurchaseRateAlertPercent);
    }
}

/// <summary>Configures the abnormal-purchase-rate alert. Percent is configurable per company.</summary>
public sealed record SetPurchaseRateAlertSettingsCommand(Guid CompanyId, bool Enabled, decimal Percent) : IRequest<PurchaseRateAlertSettingsDto>, ICompanyScopedRequest;

public sealed class SetPurchaseRateAlertSettingsCommandValidator : AbstractValidator<SetPurchaseRateAlertSettingsCommand>
{
    public SetPurchaseRateAlertSettingsCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        // Both ends of the range are allowed, so 0 and 100 pass while -1 or 100.01 fail; per the
        // message, 0 means any rate change warns.
        RuleFor(x => x.Percent).InclusiveBetween(0m, 100m).WithMessage("The change % is between 0 and 100 (0 = warn on any change).");
    }
}

public sealed class SetPurchaseRateAlertSettingsCommandHandler : IRequestHandler<SetPurchaseRateAlertSettingsCommand, PurchaseRateAlertSettingsDto>
{
    private readonly IApplicationDbContext _db;
    public SetPurchaseRateAlertSettingsCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<PurchaseRateAlertSettingsDto> Handle(SetPurchaseRateAlertSettingsCommand request, CancellationToken ct)
    {
        // This load keeps change tracking, unlike the query, because SaveChangesAsync must detect
        // and persist the change made below.
        var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == request.CompanyId, ct)
            ?? throw new NotFoundException("Company", request.CompanyId);
        company.ConfigurePurchaseRateAlert(request.Enabled, request.Percent);
        await _db.SaveChangesAsync(ct);
        // The values are read back from the entity rather than echoed from the request, so the DTO
        // shows what ConfigurePurchaseRateAlert actually stored.
        return new PurchaseRateAlertSettingsDto(company.PurchaseRateAlertEnabled, company.PurchaseRateAlertPercent);
    }
}
