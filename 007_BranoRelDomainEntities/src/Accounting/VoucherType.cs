/*
 * Holds a company-scoped voucher type's name, category, flags, print details and numbering
 * settings, and hands out formatted voucher numbers from a running counter. ConfigureNumbering
 * sets prefix, suffix, width and starting number and lifts CurrentNumber to StartingNumber - 1.
 * ReserveNextNumber then increments and formats the counter, PreviewNextNumber computes the same
 * text without changing state, and AdvanceCurrentNumberTo raises the counter past numbers already
 * in use. A number is Prefix + digits + Suffix, with the digits zero-padded only when FillWithZero
 * is set and NumberWidth is positive.
 */
using BranoRel.Domain.Common;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Accounting;

public class VoucherType : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public string Name { get; private set; } = null!;
    public VoucherCategory Category { get; private set; }

    /// <summary>
    /// Prefix stays null until ConfigureNumbering runs; the string concatenation in
    /// ReserveNextNumber and PreviewNextNumber treats a null Prefix or Suffix as empty.
    /// </summary>
    public string Prefix { get; private set; } = null!;
    public string? Suffix { get; private set; }

    public VoucherNumberingMethod NumberingMethod { get; private set; } = VoucherNumberingMethod.Automatic;
    /// <summary>
    /// The last number handed out; 0 means none has been reserved yet.
    /// </summary>
    public int CurrentNumber { get; private set; } = 0;
    public int StartingNumber { get; private set; } = 1;
    /// <summary>
    /// Applied only together with FillWithZero; a width of 0 means no padding.
    /// </summary>
    public int NumberWidth { get; private set; } = 0;
    public bool FillWithZero { get; private set; } = false;
    public bool ResetNumberingEachFinancialYear { get; private set; } = true;

    public bool IsNarrationMandatory { get; private set; }
    public bool IsApprovalRequired { get; private set; }
    public bool IsSystemDefined { get; private set; }
    public bool IsActive { get; private set; } = true;
    public bool IsDefault { get; private set; }
    public Guid? DefaultLedgerId { get; private set; }

    // Print details; lengths are capped by SetPrintDetails.
    public string? Abbreviation { get; private set; }          // <= 10
    public string? PrintTitle { get; private set; }            // <= 100
    public string? Declaration { get; private set; }           // <= 1000
    public string? Jurisdiction { get; private set; }          // <= 100

    /// <summary>
    /// Private, so other code must create instances through the public constructor and its guards.
    /// </summary>
    private VoucherType() { }

    /// <summary>
    /// Numbering keeps its defaults (Automatic, start 1, no padding) until ConfigureNumbering is
    /// called.
    /// </summary>
    public VoucherType(Guid companyId, string name, VoucherCategory category, bool isSystemDefined = false, bool isDefault = false)
    {
        CompanyId       = Guard.AgainstEmpty(companyId, nameof(companyId));
        Name            = Guard.AgainstNullOrWhiteSpace(name, nameof(name));
        Category        = category;
        IsSystemDefined = isSystemDefined;
        IsDefault       = isDefault;
    }

    public void ConfigureNumbering(VoucherNumberingMethod method, string prefix, string? suffix,
        bool resetEachFinancialYear, int startingNumber = 1, int numberWidth = 0, bool fillWithZero = false)
    {
        NumberingMethod = method;
        Prefix = prefix;
        Suffix = suffix;
        ResetNumberingEachFinancialYear = resetEachFinancialYear;
        // Clamps out-of-range input instead of rejecting it: a start of 0 or less becomes 1 and a
        // negative width becomes 0.
        StartingNumber = startingNumber < 1 ? 1 : startingNumber;
        NumberWidth = numberWidth < 0 ? 0 : numberWidth;
        FillWithZero = fillWithZero;

        // Only raises the counter, so reconfiguring never rewinds it: with CurrentNumber 0 and
        // start 100 the counter becomes 99 and the next reservation is 100, but a counter already
        // at 150 stays at 150.
        if (CurrentNumber < StartingNumber - 1) CurrentNumber = StartingNumber - 1;
    }

    public string ReserveNextNumber()
    {
        CurrentNumber++;
        // Lifts a counter still below StartingNumber, which can happen when ConfigureNumbering
        // was never called, so the next call does not hand out StartingNumber again.
        if (CurrentNumber < StartingNumber) CurrentNumber = StartingNumber;
        var n = CurrentNumber;
        // The D format pads but never truncates: with width 4, 7 becomes "0007" while 12345 stays
        // "12345".
        var numeric = FillWithZero && NumberWidth > 0 ? n.ToString($"D{NumberWidth}") : n.ToString();
        // For example Prefix "INV/", Suffix "/A" and number 7 at width 4 give "INV/0007/A".
        return Prefix + numeric + Suffix;
    }

    /// <summary>
    /// Preview only: returns the formatted voucher number that
    /// <see cref="ReserveNextNumber"/> would hand out next, WITHOUT advancing
    /// <c>CurrentNumber</c>.
    /// </summary>
    public string PreviewNextNumber()
    {
        // Repeats ReserveNextNumber's steps on a local copy; the two methods must stay in step or
        // the preview will differ from the number actually reserved.
        var n = CurrentNumber + 1;
        if (n < StartingNumber) n = StartingNumber;
        var numeric = FillWithZero && NumberWidth > 0 ? n.ToString($"D{NumberWidth}") : n.ToString();
        return Prefix + numeric + Suffix;
    }

    /// <summary>
    /// Raises <c>CurrentNumber</c> to at least <paramref name="minimum"/> so the
    /// next auto-generated number doesn't collide with an existing one.
    /// </summary>
    public void AdvanceCurrentNumberTo(int minimum)
    {
        // Never lowers the counter: with CurrentNumber 30, a minimum of 40 sets it to 40 so the
        // next reservation is 41, while a minimum of 20 leaves it at 30.
        if (minimum > CurrentNumber) CurrentNumber = minimum;
    }

    public void UpdateName(string name)
    {
        // Only renaming is blocked for system-defined types; the other setters still apply to
        // them.
        if (IsSystemDefined) throw new InvalidOperationException("System defined voucher types cannot be renamed.");
        Name = Guard.AgainstNullOrWhiteSpace(name, nameof(name));
    }

    /// <summary>
    /// Changes only this instance's flag; nothing here unsets IsDefault on other voucher types.
    /// </summary>
    public void SetIsDefault(bool isDefault) => IsDefault = isDefault;

    public void SetApprovalRequired(bool required) => IsApprovalRequired = required;

    public void SetNarrationMandatory(bool mandatory) => IsNarrationMandatory = mandatory;

    public void SetDefaultLedger(Guid? defaultLedgerId) => DefaultLedgerId = defaultLedgerId;

    /// <summary>Set the four print-detail properties.
    /// Passing null leaves the current value unchanged; passing an empty or
    /// whitespace value clears it. Longer values are truncated.</summary>
    public void SetPrintDetails(string? abbreviation, string? printTitle, string? declaration, string? jurisdiction)
    {
        // Each value is trimmed before the length check, so the caps count trimmed characters: an
        // abbreviation of "  ABCDEFGHIJKL" is stored as "ABCDEFGHIJ".
        static string? Clean(string? v, string? current, int max) =>
            v is null ? current : (v.Trim().Length == 0 ? null : (v.Trim().Length > max ? v.Trim()[..max] : v.Trim()));

        Abbreviation = Clean(abbreviation, Abbreviation, 10);
        PrintTitle   = Clean(printTitle,   PrintTitle,   100);
        Declaration  = Clean(declaration,  Declaration,  1000);
        Jurisdiction = Clean(jurisdiction, Jurisdiction, 100);
    }

    public void Activate() => IsActive = true;
    public void Deactivate() => IsActive = false;
}
