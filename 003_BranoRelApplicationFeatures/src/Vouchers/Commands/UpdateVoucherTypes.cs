/*
 * Handles a company-scoped command that edits an existing voucher type's name, numbering, print
 * details and flags. The handler loads the type by company and id and applies each change through
 * the entity's own methods. It saves once, reapplies branch numbering for the company, and returns
 * a DTO built from the updated entity, including a preview of the next number. Before a rename or
 * an affix change is applied, it is checked against the company's other voucher types or branch
 * series rules. Setting a type as default clears the default flag on every other type in the same
 * category.
 */
using System.Linq;
using System.Linq.Expressions;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Numbering;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Commands;

/// <summary>
/// Updates a voucher type.
/// </summary>
public record UpdateVoucherTypeCommand(
    Guid CompanyId,
    Guid VoucherTypeId,
    VoucherNumberingMethod NumberingMethod,
    string? Prefix,
    string? Suffix,
    bool ResetNumberingEachFinancialYear,
    bool IsNarrationMandatory,
    bool IsApprovalRequired,
    int StartingNumber = 1,
    int NumberWidth = 0,
    bool FillWithZero = false,
    Guid? DefaultLedgerId = null,
    bool? IsDefault = null,
    string? Name = null,
    bool? IsActive = null,
    string? Abbreviation = null,
    string? PrintTitle = null,
    string? Declaration = null,
    string? Jurisdiction = null)
    : IRequest<VoucherTypeDto>, ICompanyScopedRequest;

public class UpdateVoucherTypeCommandHandler : IRequestHandler<UpdateVoucherTypeCommand, VoucherTypeDto>
{
    private readonly IApplicationDbContext _db;

    public UpdateVoucherTypeCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<VoucherTypeDto> Handle(UpdateVoucherTypeCommand request, CancellationToken cancellationToken)
    {
        // Filtering on CompanyId as well as Id means a type belonging to another company is
        // reported as not found.
        var voucherType = await _db.VoucherTypes
            .FirstOrDefaultAsync(vt => vt.CompanyId == request.CompanyId && vt.Id == request.VoucherTypeId, cancellationToken)
            ?? throw new NotFoundException(nameof(Domain.Entities.Accounting.VoucherType), request.VoucherTypeId);

        // Rename (user types only)
        if (!string.IsNullOrWhiteSpace(request.Name) && !voucherType.IsSystemDefined)
        {
            // Whitespace-only names skip renaming, and a rename on a system-defined type is
            // silently ignored rather than rejected.
            var trimmedName = request.Name.Trim();
            // A change in case only, such as "sales" to "Sales", matches here, so it skips the
            // uniqueness check and leaves the stored name as it was.
            if (!string.Equals(trimmedName, voucherType.Name, StringComparison.OrdinalIgnoreCase))
            {
                // Compares lowercased names across the company's other voucher types, excluding
                // this one, so names differing only in case count as duplicates.
                var nameExists = await _db.VoucherTypes.AnyAsync(
                    vt => vt.CompanyId == request.CompanyId && vt.Id != voucherType.Id
                          && vt.Name.ToLower() == trimmedName.ToLower(), cancellationToken);
                if (nameExists)
                    throw new ConflictException($"A voucher type with the name \"{trimmedName}\" already exists for this company.");
                voucherType.UpdateName(trimmedName);
            }
        }

        // Null and blank affixes compare as empty after trimming, ignoring case, so a prefix of "
        // inv" against a stored "INV" counts as unchanged and skips the branch check.
        var affixChanged =
            !string.Equals(request.Prefix?.Trim() ?? string.Empty, voucherType.Prefix?.Trim() ?? string.Empty, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(request.Suffix?.Trim() ?? string.Empty, voucherType.Suffix?.Trim() ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        if (affixChanged)
            await BranchSeriesRules.EnsureTypeAffixesAllowedAsync(_db, request.CompanyId, request.Prefix, request.Suffix, cancellationToken);

        // Receives the request's untrimmed prefix and suffix, even when the comparison above found
        // them unchanged.
        voucherType.ConfigureNumbering(
            request.NumberingMethod,
            request.Prefix,
            request.Suffix,
            request.ResetNumberingEachFinancialYear,
            request.StartingNumber,
            request.NumberWidth,
            request.FillWithZero);

        voucherType.SetNarrationMandatory(request.IsNarrationMandatory);
        voucherType.SetApprovalRequired(request.IsApprovalRequired);
        voucherType.SetDefaultLedger(request.DefaultLedgerId);
        voucherType.SetPrintDetails(request.Abbreviation, request.PrintTitle, request.Declaration, request.Jurisdiction);

        // A null IsActive leaves the current activation state untouched.
        if (request.IsActive.HasValue)
        {
            if (request.IsActive.Value)
                voucherType.Activate();
            else
                voucherType.Deactivate();
        }

        if (request.IsDefault.HasValue)
        {
            if (request.IsDefault.Value)
            {
                // Loads every other type in the same category, whether or not it is currently
                // default, and clears its flag.
                var existingDefaults = await _db.VoucherTypes
                    .Where(vt => vt.CompanyId == request.CompanyId &&
                                vt.Category == voucherType.Category &&
                                vt.Id != voucherType.Id)
                    .ToListAsync(cancellationToken);

                foreach (var vt in existingDefaults)
                    vt.SetIsDefault(false);

                voucherType.SetIsDefault(true);
            }
            else
            {
                // Clearing the flag does not promote another type to default.
                voucherType.SetIsDefault(false);
            }
        }

        // One save persists this type's edits together with the cleared defaults on sibling types,
        // before branch numbering is reapplied across the company.
        await _db.SaveChangesAsync(cancellationToken);
        await BranchNumbering.ReapplyAsync(_db, request.CompanyId, cancellationToken);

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
