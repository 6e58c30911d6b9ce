/*
 * Reads and validates each company's barcode generation settings. The query loads the company's
 * saved settings row, or builds a default entity when none exists, and passes it to
 * BarcodeSettingsMapping.ToDtoAsync to produce the DTO. The save command carries the full settings
 * plus an optional choice for existing items, and its validator checks that input.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Inventory;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.Barcodes;

public record GetBarcodeGenerationSettingsQuery(Guid CompanyId)
    : IRequest<BarcodeGenerationSettingsDto>, ICompanyScopedRequest;

public class GetBarcodeGenerationSettingsQueryHandler
    : IRequestHandler<GetBarcodeGenerationSettingsQuery, BarcodeGenerationSettingsDto>
{
    private readonly IApplicationDbContext _db;
    public GetBarcodeGenerationSettingsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<BarcodeGenerationSettingsDto> Handle(
        GetBarcodeGenerationSettingsQuery request,
        CancellationToken ct)
    {
        // The row is only read and mapped, never changed, so it is not tracked.
        var row = await _db.BarcodeGenerationSettings.AsNoTracking()
            .FirstOrDefaultAsync(s => s.CompanyId == request.CompanyId, ct);
        // With no saved row, a new entity holding constructor defaults is mapped instead; isSaved
        // false marks these values as defaults, and regenerated is 0 because a read changes no
        // barcodes.
        var setting = row ?? new BarcodeGenerationSetting(request.CompanyId);
        return await BarcodeSettingsMapping.ToDtoAsync(_db, setting, isSaved: row is not null, regenerated: 0, ct);
    }
}

public record SaveBarcodeGenerationSettingsCommand(
    Guid CompanyId,
    string Symbology,
    string Strategy,
    string Prefix,
    string Code128Prefix,
    bool AutoGenerateOnCreate,
    int? GroupCodeWidth = null,
    int? CategoryCodeWidth = null,
    int? ItemCodeWidth = null,
    string? ExistingItems = null)
    : IRequest<BarcodeGenerationSettingsDto>, ICompanyScopedRequest;

public class SaveBarcodeGenerationSettingsCommandValidator
    : FluentValidation.AbstractValidator<SaveBarcodeGenerationSettingsCommand>
{
    public SaveBarcodeGenerationSettingsCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        // Null passes, so the field may be left out; any other value must be one of the known
        // options.
        RuleFor(x => x.ExistingItems)
            .Must(v => v is null || BarcodeExistingItems.All.Contains(v))
            .WithMessage("Existing items must be Skip or Regenerate.");
        RuleFor(x => x.Symbology)
            .Must(v => BarcodeSymbologies.All.Contains(v))
            .WithMessage("Barcode type must be EAN-13 or Code-128.");
        RuleFor(x => x.Strategy)
            .Must(v => BarcodeStrategies.All.Contains(v))
            .WithMessage("Generation method must be Combination, Sequential or GroupWise.");
        // Each width is optional and the range check runs only when a value is given, so a group
        // width of 3 passes while 0 or 4 fails.
        RuleFor(x => x.GroupCodeWidth)
            .InclusiveBetween(1, 3)
            .WithMessage("The group code width must be 1 to 3 digits.")
            .When(x => x.GroupCodeWidth is not null);
        RuleFor(x => x.CategoryCodeWidth)
            .InclusiveBetween(1, 3)
            .WithMessage("The category code width must be 1 to 3 digits.")
            .When(x => x.CategoryCodeWidth is not null);
        RuleFor(x => x.ItemCodeWidth)
            .InclusiveBetween(1, 9)
            .WithMessage("The item code width must be 1 to 9 digits.")
            .When(x => x.ItemCodeWidth is not null);
        // This runs only when Symbology is exactly "EAN-13"; for example "890" passes, while "8"
        // (too short) or "89A" (not all digits) fail.
        RuleFor(x => x.Prefix)
            .Must(p => p is { Length: >= 2 and <= 7 } &&
                       p.All(char.IsAsciiDigit))
            .WithMessage("The EAN prefix must be 2 to 7 digits.")
            .When(x => x.Symbology == "EAN-13");
        // This runs only when Symbology is exactly "Code-128"; the value must have 1 to 20
        // characters, all ASCII letters or digits, so "AB12" passes and "AB-12" fails.
        RuleFor(x => x.Code128Prefix)
            .Must(p => !string.IsNullOrEmpty(p) &&
                       p.Length <= 20 &&
                       p.All(char.IsAsciiLetterOrDigit))
            .WithMessage("The Code-128 prefix must be 1 to 20 letters or digits.")
            .When(x => x.Symbology == "Code-128");
    }
}
