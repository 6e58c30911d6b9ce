/*
 * Two immutable records carry voucher type settings: one for creating a type and one for updating
 * it. Both share the numbering, printing and ledger fields, so a change to one usually needs a
 * matching change to the other.
 */
using System;

using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.Client.Apis
{
  /// <summary>
  /// Only Name and Category must be given; the other fields default, for example to automatic
  /// numbering starting at 1 with no zero fill.
  /// </summary>
  public record CreateVoucherTypeRequest(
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
   string? Jurisdiction = null
  );

  /// <summary>
  /// The numbering and narration fields have no default here, while IsDefault, Name and IsActive
  /// are nullable, unlike the create record's IsDefault.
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
   string? Jurisdiction = null
  );
}
