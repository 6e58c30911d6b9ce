/*
 * Creates a voucher type for one company through a MediatR request. The validator checks the
 * command's fields first. The handler then rejects a name already used in that company, optionally
 * takes over the default flag for the category, and builds, configures and saves the entity. After
 * saving, branch numbering for the company is reapplied. The reply is a DTO read back from the
 * saved entity, including a preview of its next number.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.Vouchers.Commands;

/// <summary>
/// Settings the caller omits fall back to these defaults, for example automatic numbering starting
/// at 1, width 0, no zero fill and a reset each financial year.
/// </summary>
public record CreateVoucherTypeCommand(
    Guid CompanyId,
    string Name,
    VoucherCategory Category,
    VoucherNumberingMethod NumberingMethod = VoucherNumberingMethod.Automatic,
    string? Prefix = null,
    string? Suffix = null,
    bool ResetNumberingEachFinancialYear = true,
    int StartingNumber = 1,
    int NumberWidth = 0,
    bool FillWithZero = false,
    bool IsNarrationMandatory = false,
    bool IsApprovalRequired = false,
    Guid? DefaultLedgerId = null,
    bool IsDefault = false,
    string? Abbreviation = null,
    string? PrintTitle = null,
    string? Declaration = null,
    string? Jurisdiction = null)
    : IRequest<VoucherTypeDto>, ICompanyScopedRequest;

public class CreateVoucherTypeCommandValidator : AbstractValidator<CreateVoucherTypeCommand>
{
    public CreateVoucherTypeCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty().WithMessage("Company ID is required.");
        RuleFor(x => x.Name).NotEmpty().MaximumLength(100).WithMessage("Voucher Type Name is required and must not exceed 100 characters.");
        RuleFor(x => x.Category).IsInEnum().WithMessage("A valid Voucher Category is required.");
        RuleFor(x => x.NumberingMethod).IsInEnum().WithMessage("A valid Numbering Method is required.");
        // Starting numbers must be 1 or above, while a width of 0 passes, so only negative widths
        // are refused.
        RuleFor(x => x.StartingNumber).GreaterThanOrEqualTo(1).WithMessage("Starting Number must be at least 1.");
        RuleFor(x => x.NumberWidth).GreaterThanOrEqualTo(0).WithMessage("Number Width cannot be negative.");
    }
}

public class CreateVoucherTypeCommandHandler : IRequestHandler<CreateVoucherTypeCommand, VoucherTypeDto>
{
    private readonly IApplicationDbContext _db;
    public CreateVoucherTypeCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<VoucherTypeDto> Handle(CreateVoucherTypeCommand request, CancellationToken cancellationToken)
    {
        var normalizedName = request.Name.Trim();
        // The trimmed name is lowercased and compared with lowercased stored names in the same
        // company, so "  Sales " clashes with an existing "SALES" and raises a conflict instead of
        // creating a second type.
        var exists = await _db.VoucherTypes.AnyAsync(vt => vt.CompanyId == request.CompanyId && vt.Name.ToLower() == normalizedName.ToLower(), cancellationToken);
        if (exists) throw new ConflictException($"A voucher type with the name \"{normalizedName}\" already exists for this company.");

        // If new voucher type is set as default, unset existing defaults in the same category
        if (request.IsDefault)
        {
            // These rows are loaded and changed but not saved here, so their cleared flags are
            // written in the same SaveChangesAsync as the new type, which then becomes the
            // category's default in their place.
            var existingDefaults = await _db.VoucherTypes
                .Where(vt => vt.CompanyId == request.CompanyId && vt.Category == request.Category && vt.IsDefault)
                .ToListAsync(cancellationToken);
            foreach (var d in existingDefaults) d.SetIsDefault(false);
        }

        var voucherType = new VoucherType(request.CompanyId, normalizedName, request.Category, isSystemDefined: false, isDefault: request.IsDefault);
        // The affix check runs before anything is saved, so the new type and the cleared defaults
        // reach the database only after it returns.
        await Application.Features.BranchSync.Numbering.BranchSeriesRules.EnsureTypeAffixesAllowedAsync(
            _db, request.CompanyId, request.Prefix, request.Suffix, cancellationToken);
        voucherType.ConfigureNumbering(request.NumberingMethod, request.Prefix, request.Suffix,
            request.ResetNumberingEachFinancialYear, request.StartingNumber, request.NumberWidth, request.FillWithZero);
        voucherType.SetNarrationMandatory(request.IsNarrationMandatory);
        voucherType.SetApprovalRequired(request.IsApprovalRequired);
        voucherType.SetDefaultLedger(request.DefaultLedgerId);
        voucherType.SetPrintDetails(request.Abbreviation, request.PrintTitle, request.Declaration, request.Jurisdiction);

        _db.VoucherTypes.Add(voucherType);
        await _db.SaveChangesAsync(cancellationToken);

        // This runs only after the save, so the new type is already stored when the company's
        // branch numbering is reapplied.
        await Application.Features.BranchSync.Numbering.BranchNumbering.ReapplyAsync(
            _db, request.CompanyId, cancellationToken);

        // Values are read from the entity rather than the request, so the reply shows what the
        // configuration methods actually stored, plus a preview of the next number.
        return new VoucherTypeDto(
            voucherType.Id,
            voucherType.Name,
            voucherType.Category,
            voucherType.NumberingMethod,
            voucherType.Prefix,
            voucherType.Suffix,
            voucherType.ResetNumberingEachFinancialYear,
            voucherType.IsNarrationMandatory,
            voucherType.IsApprovalRequired,
            voucherType.IsActive,
            voucherType.StartingNumber,
            voucherType.NumberWidth,
            voucherType.FillWithZero,
            voucherType.DefaultLedgerId,
            voucherType.IsDefault,
            voucherType.PreviewNextNumber(),
            voucherType.IsSystemDefined,
            voucherType.Abbreviation,
            voucherType.PrintTitle,
            voucherType.Declaration,
            voucherType.Jurisdiction);
    }
}
