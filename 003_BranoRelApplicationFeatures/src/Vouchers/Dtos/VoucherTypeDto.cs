/*
 * Immutable record describing a voucher type's category, numbering, narration, approval and print
 * settings; as a record, it compares by value.
 */
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Vouchers.Dtos;

/// <summary>
/// Arguments bind by position, so a parameter inserted before StartingNumber would shift values in
/// calls that omit names, possibly still compiling.
/// </summary>
public record VoucherTypeDto(
    Guid Id,
    string Name,
    VoucherCategory Category,
    VoucherNumberingMethod NumberingMethod,
    string Prefix,
    string Suffix,
    bool ResetNumberingEachFinancialYear,
    bool IsNarrationMandatory,
    bool IsApprovalRequired,
    bool IsActive,
    // Optional, appended at the end with defaults so existing positional
    // construction sites keep compiling.
    int StartingNumber = 1,
    int NumberWidth = 0,
    bool FillWithZero = false,
    Guid? DefaultLedgerId = null,
    bool IsDefault = false,
    string? PreviewNextNumber = null,
    bool IsSystemDefined = false,
    string? Abbreviation = null,
    string? PrintTitle = null,
    string? Declaration = null,
    string? Jurisdiction = null);
