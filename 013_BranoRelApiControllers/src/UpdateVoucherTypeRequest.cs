using BranoRel.Domain.Enums;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Body of VoucherTypesController.Update, as the desktop client sends it. Unlike creation, nullable
/// IsDefault, Name and IsActive let an update leave those values unset.
/// </summary>
public record UpdateVoucherTypeRequest(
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
    string? Jurisdiction = null);
